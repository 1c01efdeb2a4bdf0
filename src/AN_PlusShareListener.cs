/*
 * Parses a string share result into an AN_PlusShareResult and hands it to the last attached
 * callback, which does nothing until one is attached.
 */
using UnityEngine;


public class AN_PlusShareListener : MonoBehaviour {

	public delegate void PlusShareCallback (AN_PlusShareResult result);
	static PlusShareCallback _Callback;
    PlusShareCallback builderCallback = (result) => { };
       
	
	public void AttachBuilderCallback(PlusShareCallback callback) {
		builderCallback = callback;
	}
	
	void OnPlusShareCallback(string res) {
		// bool.Parse throws on anything but true or false in any case, and then no callback runs.
		bool result = bool.Parse(res);
        var shareResult = new AN_PlusShareResult(result);
        builderCallback(shareResult);
	}
}
