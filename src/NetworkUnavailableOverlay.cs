/*
 * A dialog overlay that tells the player the device has no network reachability. It floats in and
 * fades in its shadow whenever it is enabled, and it hides itself through the
 * CanvasElementActivationManager.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class NetworkUnavailableOverlay : UIBehaviour
{
    public Image Shadow;
    public RectTransform Dialog;
    public CanvasElementActivationManager CanvasElementActivationManager;

    protected override void OnEnable()
    {
        base.OnEnable();
        StartCoroutine(AnimationUtils.FloatUpOverlay(Dialog));
        // Sets the alpha to 0 instantly, then fades it to 1 over 0.4 s, ignoring time scale.
        Shadow.CrossFadeAlpha(0, 0, true);
        Shadow.CrossFadeAlpha(1, 0.4f, true);
    }

    public void OnCloseClicked()
    {
        CanvasElementActivationManager.SetCanvasElementActivation(gameObject, false, false);
    }

    public bool EnsureConnectedOrShowDialog()
    {
        // Only the NotReachable state counts as offline. In that case the dialog is shown and the
        // caller gets false.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            CanvasElementActivationManager.SetCanvasElementActivation(gameObject, true, false);
            return false;
        }
        else
        {
            return true;
        }
    }
}
