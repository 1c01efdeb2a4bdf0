/*
 * Sizes this LayoutElement to fit the text of an InputField while the field has focus, and shrinks
 * it to zero when focus is lost. A value-changed listener stores the text and recomputes the
 * target height. Update recomputes the target, or sets it to zero, when focus changes, then eases
 * preferredHeight toward the target with ExpTween using a 0.1-second half-life.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(LayoutElement))]
public class ExpandBasedOnInputField : UIBehaviour
{
    public InputField InputField;
    public float AddVerticalPadding = 25f;
    public float MinFocusedHeight = 50f;
    public float MaxFocusedHeight = 100f;

    TextGenerator textGenerator;
    LayoutElement selfLayoutElement;
    float targetPreferredHeight;
    bool wasFocused;
    /// <summary>
    /// Set only by the value-changed listener, so it holds whatever was last typed.
    /// </summary>
    string currentFullText;

    protected override void Start()
    {
        this.selfLayoutElement = GetComponent<LayoutElement>();

        this.textGenerator = new TextGenerator();

        this.InputField.onValueChanged.AddListener(fullText => {
            this.currentFullText = fullText;
            UpdateTargetPreferredHeight();
        });
    }

    void Update()
    {
        float currentHeight = this.selfLayoutElement.preferredHeight;
        float newHeight = ExpTween.Next(currentHeight, this.targetPreferredHeight, Time.unscaledDeltaTime, 0.1f);
        // Writes are skipped when the step is half a unit or less, so the layout stops changing
        // once the height has nearly settled.
        if (Mathf.Abs(newHeight - currentHeight) > 0.5f)
        {
            this.selfLayoutElement.preferredHeight = newHeight;
        }

        bool isFocused = this.InputField.isFocused;
        if (isFocused != this.wasFocused)
        {
            this.wasFocused = isFocused;

            if (isFocused) {
                UpdateTargetPreferredHeight();
            }
            else {
                // Losing focus always collapses the element to zero, whatever the text.
                this.targetPreferredHeight = 0f;
            }
        }
    }

    private void UpdateTargetPreferredHeight()
    {
        Text text = InputField.textComponent;
        Vector2 extents = text.rectTransform.rect.size;
        TextGenerationSettings settings = text.GetGenerationSettings(extents);
        // Measures the full text even when it would overflow the text rect, so the height keeps
        // growing up to the maximum.
        settings.generateOutOfBounds = true;
        float textPreferredHeight = this.textGenerator.GetPreferredHeight(this.currentFullText, settings);

        // Example: text 40 high plus 25 padding gives 65, inside 50-100. Text 10 high gives 35,
        // which rises to 50. Text 90 high gives 115, which drops to 100.
        this.targetPreferredHeight = Mathf.Clamp(textPreferredHeight + AddVerticalPadding, this.MinFocusedHeight, this.MaxFocusedHeight);
    }
  }
