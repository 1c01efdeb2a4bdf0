/*
 * Shakes this RectTransform sideways around the anchored position it had at Start, using a
 * sharpened saw-tooth wave. The wave is driven by unscaled time, so it keeps moving while
 * Time.timeScale is zero.
 */
using UnityEngine;

[RequireComponent(typeof(RectTransform))]
public class ButtonWobble : MonoBehaviour
{
    private const float TWO_PI = 2f * Mathf.PI;

    public float Amplitude;
    public float Frequency;
    public float Sharpness;

    private RectTransform rectTransform;
    private Vector2 origAnchoredPosition;

    void Start()
    {
        this.rectTransform = GetComponent<RectTransform>();
        this.origAnchoredPosition = this.rectTransform.anchoredPosition;
    }

    void Update()
    {
        // Starts from the original position each frame, so offsets never build up.
        var anchoredPosition = this.origAnchoredPosition;

        // "saw tooth" wave: http://stackoverflow.com/a/11448980/273651
        float t = Time.unscaledTime * Frequency * TWO_PI;
        // f is the fractional part of t shifted to the range -0.5 to 0.5. t gains 1 per cycle, so
        // Frequency 1 gives about 6.28 cycles per second.
        float f = (t - Mathf.Floor(t) - 0.5f);
        // Sharpness controls how abruptly the wave snaps back; waveOffset swings about 1 either side of
        // zero, scaled by Amplitude.
        float waveOffset = t - (tanh(f * Sharpness) / (2.0f * tanh(0.5f * Sharpness)) + Mathf.Floor(t) - 0.5f) - 0.5f;

        // Only x moves; y keeps its original value.
        anchoredPosition.x += Amplitude * waveOffset;

        this.rectTransform.anchoredPosition = anchoredPosition;
    }

    /// <summary>
    /// Computes tanh as (1 - e^(-2x)) / (1 + e^(-2x)).
    /// </summary>
    static float tanh(float x)
    {
        float f = Mathf.Exp(-2f * x);
        return (1f - f) / (1f + f);
    }
}
