/*
 * Fades and scales a respawn button in and out, and fires OnRespawnTriggered only while it is
 * shown. Setting IsVisible records the current alpha and scale as the start of a new transition
 * and enables the component. Update then eases toward the target, disables the component when
 * finished, and deactivates the object after hiding.
 */
using UnityEngine;
using UnityEngine.Events;

public class RespawnButton : MonoBehaviour
{
    public float TransitionInDuration = 0.35f;
    public float TransitionOutDuration = 0.15f;
    public float TransitionFromScale = 0.5f;
    public UnityEvent OnRespawnTriggered;
    public CanvasGroup CanvasGroup;
    public Transform IconScaler;

    private bool isVisible;
    private float transitionStartUnscaledTime;
    private float transitionStartAlpha;
    private float transitionStartScale;

    public bool IsVisible
    {
        get { return isVisible; }
        set { SetVisibility(value); }
    }
    
    public void RespawnPlayerIfAvailable()
    {
        // Hiding clears isVisible immediately, so taps during the fade-out do nothing, while taps
        // during the fade-in still fire.
        if (isVisible)
        {
            OnRespawnTriggered.Invoke();
        }
    }

    private void SetVisibility(bool visible)
    {
        isVisible = visible;
        // An inactive object starts from the fully hidden state, so showing it always animates in
        // from there.
        if (!gameObject.activeSelf)
        {
            CanvasGroup.alpha = 0;
            IconScaler.localScale = Vector3.one * TransitionFromScale;
            gameObject.SetActive(true);
        }
        // Starting from the current alpha and scale lets a reversal mid-transition continue
        // smoothly.
        transitionStartUnscaledTime = Time.unscaledTime;
        transitionStartAlpha = CanvasGroup.alpha;
        transitionStartScale = IconScaler.localScale.x;
        enabled = true;
    }

    private void Start()
    {
        SetVisibility(isActiveAndEnabled);
    }

    private void Update()
    {
        float destinationAlpha, destinationScale, transitionDuration;
        if (isVisible)
        {
            destinationAlpha = 1;
            destinationScale = 1;
            transitionDuration = TransitionInDuration;
        }
        else
        {
            destinationAlpha = 0;
            destinationScale = TransitionFromScale;
            transitionDuration = TransitionOutDuration;
        }
        // Unscaled time keeps the animation running while the game is paused. For example, 0.175 s
        // into a 0.35 s fade-in gives 0.5 before easing.
        float linearProportion = (Time.unscaledTime - transitionStartUnscaledTime) / transitionDuration;
        float proportionCompleted = AnimationUtils.easeOutCubic(linearProportion);
        CanvasGroup.alpha = Mathf.Lerp(transitionStartAlpha, destinationAlpha, proportionCompleted);
        IconScaler.localScale = Vector3.one * Mathf.Lerp(transitionStartScale, destinationScale, proportionCompleted);
        if (proportionCompleted >= 1)
        {
            enabled = false;
            if (!isVisible)
            {
                gameObject.SetActive(false);
            }
        }
    }
}
