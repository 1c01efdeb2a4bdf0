/*
 * Shared show and hide behaviour for status bars: it activates the object through
 * CanvasElementActivationManager, sets the child label, and plays slide animations by state name.
 */
using TMPro;
using UnityEngine;

public class StatusBarBase : MonoBehaviour {
	public CanvasElementActivationManager CanvasElementActivationManager;

	protected void ShowWithMessage(string message) {
		CanvasElementActivationManager.SetCanvasElementActivation(gameObject, true);
		GetComponentInChildren<TextMeshProUGUI>().text  =  message;
		GetComponent<Animator>().Play("StatusBarSlideIn");
	}

	public void Hide() {
		if (gameObject.activeInHierarchy) {
                   	GetComponent<Animator>().Play("StatusBarSlideOut");
		}
	}

	public void OnAnimateOutFinished() {
		// Deactivates only while slide-out is still the current state, so a slide-in started by a
		// later Show is not hidden.
		if (GetComponent<Animator>().GetCurrentAnimatorStateInfo(0).IsName("StatusBarSlideOut")) {
		    CanvasElementActivationManager.SetCanvasElementActivation(gameObject, false);
		}
	}
}
