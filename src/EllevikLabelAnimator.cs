/*
 * Slides a canvas group once across its own width, after a delay counted from level load, and
 * fades it in and out along a sine curve. It can also scramble the child label's text until the
 * text settles back to what it read at Start. Start captures the label text and the target's
 * RectTransform. Update turns elapsed time into a 0–1 progress each frame and passes it to
 * UpdatePosition and UpdateText. Outside the movement window the group is held at alpha 0.
 */
using System;
using TMPro;
using UnityEngine;

public class EllevikLabelAnimator : MonoBehaviour {
        public CanvasGroup Target;
        public float HorizontalMovementProportion;
        public float DelayBeforeStart;
        public float MovementDuration;
        public float MaxAlpha;
        public float FadeExponent;
        public float CharChangeProbability;
        public float FullBrightnessWindow;
        public bool EnableCharCorruption;
        private RectTransform targetRectTransform;
        private UITextUpdater textUpdater;
        private char[] finalText;
        private char[] currentChars;
        private void Start() {
            targetRectTransform = Target.GetComponent<RectTransform>();
            TextMeshProUGUI label = GetComponentInChildren<TextMeshProUGUI>();
            textUpdater        =  new UITextUpdater(label, 20);
            finalText = label.text.ToCharArray();
            // UpdateText fills this per character; its length matches the text captured here.
            currentChars = new char[finalText.Length];
        }

        private void Update() {
            float timeSinceStart = Time.timeSinceLevelLoad - DelayBeforeStart;
            if (timeSinceStart > 0f && timeSinceStart < MovementDuration) {
                float progress = Mathf.InverseLerp(0f, MovementDuration, timeSinceStart);
                // Progress moves the offset from +HorizontalMovementProportion to its negative,
                // e.g. 0.5 goes from half a width at positive x to half a width at negative x.
                UpdatePosition(Mathf.Lerp(HorizontalMovementProportion, 0f - HorizontalMovementProportion, progress));
                float sinePhase;
                // InverseLerp clamps, so the peak holds wider than the branch bounds suggest: with
                // FullBrightnessWindow 0.2, sinePhase reaches 0.5 at progress 0.3 and stays there
                // until 0.7.
                if (progress < 0.5f - FullBrightnessWindow / 2f) {
                    sinePhase = 0.5f * Mathf.InverseLerp(0f, 0.5f - FullBrightnessWindow, progress);
                } else if (progress > 0.5f + FullBrightnessWindow / 2f) {
                    sinePhase = 0.5f + 0.5f * Mathf.InverseLerp(0.5f + FullBrightnessWindow, 1f, progress);
                } else {
                    sinePhase = 0.5f;
                }
                // Over phase 0..1, sin rises from 0 to 1 and falls back to 0; a FadeExponent above
                // 1 sharpens the fade and one below 1 keeps it near full brightness longer.
                float brightness = Mathf.Clamp01(Mathf.Pow(Mathf.Sin(sinePhase * (float)Math.PI), FadeExponent));
                Target.alpha = brightness * MaxAlpha;
                if (EnableCharCorruption) {
                    UpdateText(progress);
                }
            } else {
                Target.alpha = 0f;
            }
        }

        private void UpdatePosition(float offsetProportion) {
            float x = targetRectTransform.rect.width * offsetProportion;
            targetRectTransform.anchoredPosition = new Vector2(x, 0f);
        }

        private void UpdateText(float animationProportion) {
            // The chance of a random replacement falls linearly from 1 at the start to 0 a third
            // of the way through, so later updates write the true character.
            float randomCharProbability = Mathf.Clamp01(1f - 3f * animationProportion);
            for (int i = 0; i < finalText.Length; i++) {
                // Past 40% every character is rewritten each frame, and by then that always
                // restores the final text; earlier, each one changes only with
                // CharChangeProbability.
                bool shouldUpdateChar = animationProportion > 0.4f || UnityEngine.Random.Range(0f, 1f) < CharChangeProbability;
                if (shouldUpdateChar) {
                    char c = finalText[i];
                    if (UnityEngine.Random.Range(0f, 1f) <= randomCharProbability) {
                        // A digit becomes a random ASCII digit and anything else an uppercase
                        // letter A–Z; the upper bound of the int Range is exclusive.
                        currentChars[i] = (char)(char.IsDigit(c) ? UnityEngine.Random.Range(48, 58) : UnityEngine.Random.Range(65, 91));
                    } else {
                        currentChars[i] = c;
                    }
                }
            }
            // The rebuilt characters go into the updater's StringBuilder between BeginMutation and
            // EndMutation.
            textUpdater.BeginMutation();
            textUpdater.StringBuilder.Append(currentChars);
            textUpdater.EndMutation();
        }
}
