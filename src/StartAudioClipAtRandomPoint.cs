using UnityEngine;

[RequireComponent(typeof(AudioSource))]
public class StartAudioClipAtRandomPoint : MonoBehaviour {

	// Use this for initialization
	// Add to an AudioSource that a.) is playOnAwake and/or b.) loop to randomize
	private void Start () {
		AudioSource a = GetComponent<AudioSource>();
		// Needs a clip assigned; picks a random start offset within it.
		a.time = Random.Range(0.0f, a.clip.length);
	}
}
