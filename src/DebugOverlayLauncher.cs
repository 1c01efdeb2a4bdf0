/*
 * Counts clicks on two buttons against a fixed nine-step left/right sequence and fires
 * OnCorrectSequence once all nine arrive in order. Any wrong click starts over from the first
 * step. After each change, the button for the next expected side is labelled "D" and the other is
 * cleared.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DebugOverlayLauncher : MonoBehaviour
{
    enum Side
    {
        Left,
        Right        
    }

    private static readonly Side[] requiredSequence = new[]
    {
        Side.Right,
        Side.Left,
        Side.Right,
        Side.Right,
        Side.Left,
        Side.Right,
        Side.Right,
        Side.Right,
        Side.Left,
    };

    public Button LeftButton;
    public Button RightButton;
    public CanvasGroup CanvasGroup;
    public UnityEvent OnCorrectSequence;

    /// <summary>
    /// Index into requiredSequence of the next expected click; it stays within 0..8 between calls.
    /// </summary>
    private int numCorrectEntriesSoFar;

    public void Reset()
    {
        numCorrectEntriesSoFar = 0;
        UpdateDisplay();
    }

    public void ClickedLeft()
    {
        HandleClick(Side.Left);
    }

    public void ClickedRight()
    {
        HandleClick(Side.Right);
    }

    private void HandleClick(Side sideClicked)
    {
        var requiredSide = requiredSequence[numCorrectEntriesSoFar];
        if (requiredSide == sideClicked)
        { 
            numCorrectEntriesSoFar++;

            if (numCorrectEntriesSoFar == requiredSequence.Length)
            {
                // Reset runs before the event and instead of UpdateDisplay, because the counter
                // now equals the length 9 and UpdateDisplay would index past the end of the array.
                Reset();
                OnCorrectSequence.Invoke();
            }
            else
            {
                UpdateDisplay();
            }
        }
        else
        {
            // The wrong click is not counted as the first step of a new attempt.
            Reset();
        }
    }

    private void UpdateDisplay()
    {
        var requiredSide = requiredSequence[numCorrectEntriesSoFar];
        LeftButton.GetComponentInChildren<TextMeshProUGUI>().text = requiredSide == Side.Left ? "D" : string.Empty;
        RightButton.GetComponentInChildren<TextMeshProUGUI>().text = requiredSide == Side.Right ? "D" : string.Empty;
    }
}
