using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UITextUpdater {
  private const string MutableStringFieldName = "_str";
  /// <summary>
  /// Reaches the internal buffer string of StringBuilder, so text can be shown without allocating a
  /// new string each update.
  /// </summary>
  private static FieldInfo MutableStringField = typeof(StringBuilder).GetField(MutableStringFieldName,
      BindingFlags.NonPublic | BindingFlags.Instance);
  public readonly StringBuilder StringBuilder;
  private Text uiText;
  private TextMeshProUGUI tmproText;
  private string mutableString;
  private int previousLength;

  private UITextUpdater(int maxCapacity) {
    // Capacity equals max capacity so the builder never swaps its buffer, which would leave
    // mutableString pointing at stale memory.
    StringBuilder = new StringBuilder(maxCapacity, maxCapacity);
    mutableString = (string)MutableStringField?.GetValue(StringBuilder);
    // Starting at full capacity makes the first EndMutation pad the whole buffer with nulls.
    previousLength = StringBuilder.Capacity;
  }

  public UITextUpdater(Text uiText, int maxCapacity) : this(maxCapacity) {
    this.uiText = uiText;
  }

  public UITextUpdater(TextMeshProUGUI tmproText, int maxCapacity) : this(maxCapacity) {
    this.tmproText = tmproText;
  }

  /// <summary>
  /// Frees up the underlying StringBuilder to be mutated.
  /// </summary>
  public void BeginMutation() {
    StringBuilder.Length = 0;
  }

  /// <summary>
  /// Flushes the mutated StringBuilder into the Text component which is
  /// taking advantage of the absence of garbage data past the string's end.
  /// </summary>
  public void EndMutation() {
    // Ensure that there's none of the previous string still at the end.
    int extraSpaces = previousLength - StringBuilder.Length;
    if(extraSpaces > 0) {
      // Pads with null characters up to the old length, e.g. old 12, new 9 writes 3 nulls, so no
      // leftover text shows.
      StringBuilder.Append('\0', extraSpaces);
    }
    previousLength = StringBuilder.Length;

    // Setting this cached generator's text to empty before setting it to the
    // stringbuilder's underlying string will force it to update.
    if(uiText != null) {
      uiText.text = string.Empty;
      uiText.text = mutableString ?? StringBuilder.ToString();
      // The text reference is unchanged between updates, so the generator cache must be
      // invalidated to pick up new characters.
      uiText.cachedTextGenerator.Invalidate();
    }
    if(tmproText != null) {
      tmproText.text = string.Empty;
      tmproText.text = mutableString ?? StringBuilder.ToString();
    }
  }
}
