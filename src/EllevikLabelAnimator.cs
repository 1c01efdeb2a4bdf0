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
            TextMeshProUGUI componentInChildren = GetComponentInChildren<TextMeshProUGUI>();
            // Start reads the label's text once, so later changes to that text do not alter the
            // characters that the corruption settles on.
            textUpdater        =  new UITextUpdater(componentInChildren, 20);
            finalText = componentInChildren.text.ToCharArray();
            currentChars = new char[finalText.Length];
        }

        private void Update() {
            // Timed from level load, so the animation runs once per scene, starting after
            // DelayBeforeStart; outside the movement window the label is hidden.
            float num = Time.timeSinceLevelLoad - DelayBeforeStart;
            if (num > 0f && num < MovementDuration) {
                float num2 = Mathf.InverseLerp(0f, MovementDuration, num);
                // Slides from +HorizontalMovementProportion to -HorizontalMovementProportion of
                // the label width over the movement.
                UpdatePosition(Mathf.Lerp(HorizontalMovementProportion, 0f - HorizontalMovementProportion, num2));
                float num3;
                // Maps progress to a 0..1 phase for the sine: the first half rises to 0.5, then
                // holds through FullBrightnessWindow around the midpoint, then the second half
                // rises to 1. For example, a window of 0.2 holds full brightness from progress 0.4
                // to 0.6.
                if (num2 < 0.5f - FullBrightnessWindow / 2f) {
                    num3 = 0.5f * Mathf.InverseLerp(0f, 0.5f - FullBrightnessWindow, num2);
                } else if (num2 > 0.5f + FullBrightnessWindow / 2f) {
                    num3 = 0.5f + 0.5f * Mathf.InverseLerp(0.5f + FullBrightnessWindow, 1f, num2);
                } else {
                    num3 = 0.5f;
                }
                // sin(phase*pi) is 0 at both ends and 1 in the middle; FadeExponent shapes the
                // fade curve.
                float num4 = Mathf.Clamp01(Mathf.Pow(Mathf.Sin(num3 * (float)Math.PI), FadeExponent));
                Target.alpha = num4 * MaxAlpha;
                if (EnableCharCorruption) {
                    UpdateText(num2);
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
            // The chance of a character being random falls from 1 at the start to 0 at a third of
            // the way through, so the text resolves early.
            float num = Mathf.Clamp01(1f - 3f * animationProportion);
            for (int i = 0; i < finalText.Length; i++) {
                // After 40% every character is reassigned each frame, and by then it is always the
                // final character.
                bool flag = animationProportion > 0.4f || UnityEngine.Random.Range(0f, 1f) < CharChangeProbability;
                if (flag) {
                    char c = finalText[i];
                    if (UnityEngine.Random.Range(0f, 1f) <= num) {
                        // Digits are replaced with random digits 0-9 and all other characters with
                        // random capital letters A-Z.
                        currentChars[i] = (char)(char.IsDigit(c) ? UnityEngine.Random.Range(48, 58) : UnityEngine.Random.Range(65, 91));
                    } else {
                        currentChars[i] = c;
                    }
                }
            }
            textUpdater.BeginMutation();
            textUpdater.StringBuilder.Append(currentChars);
            textUpdater.EndMutation();
        }
}
