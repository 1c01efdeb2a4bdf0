/*
 * Moves this RectTransform up to clear an on-screen keyboard, easing the vertical offset each
 * frame with a 0.07-second half-life. The target offset is the keyboard's height while it is
 * visible, a remembered or guessed height while it is about to appear, and zero otherwise.
 */
using UnityEngine;

[RequireComponent(typeof(MenuPaneBase))]
public class MakeRoomForMobileKeyboard : MonoBehaviour
{
    /// <summary>
    /// These three public fields are read every frame; nothing in this class sets them.
    /// </summary>
    public bool TouchKeyboardIsVisible;
    public Rect CurrentTouchKeyboardArea;
    public bool KeyboardWillAppear;

    private RectTransform itemToMove;
    private float desiredVerticalOffset;
    private float currentVerticalOffset;
    private float lastActualTouchKeyboardHeight;
    private float guessedTouchKeyboardHeight;

    void Start()
    {
        this.itemToMove = GetComponent<RectTransform>();

        // The guess is 30% of the screen height, for example 576 on a 1920-pixel screen. It is
        // used only until a real keyboard height has been seen.
        this.guessedTouchKeyboardHeight = Screen.height * 0.3f;
    }

    void Update()
    {
        if (this.TouchKeyboardIsVisible) {
            // The keyboard area's top edge is taken as the height to clear, and it is remembered
            // for later appearances.
            this.lastActualTouchKeyboardHeight = this.CurrentTouchKeyboardArea.max.y;
            this.desiredVerticalOffset = this.lastActualTouchKeyboardHeight;
        }
        else if (KeyboardWillAppear) {
            this.desiredVerticalOffset = (this.lastActualTouchKeyboardHeight > 0f) ? this.lastActualTouchKeyboardHeight : this.guessedTouchKeyboardHeight;
        }
        else {
            this.desiredVerticalOffset = 0f;
        }

        this.currentVerticalOffset = ExpTween.Next(this.currentVerticalOffset, this.desiredVerticalOffset, Time.unscaledDeltaTime, halfLifeTime: 0.07f);

        // Skips writes of half a unit or less. Every write also forces x to 0.
        if (Mathf.Abs(itemToMove.anchoredPosition.y - this.currentVerticalOffset) > 0.5f)
        {
            itemToMove.anchoredPosition = new Vector2(0f, this.currentVerticalOffset);
        }
    }
}
