// Stand-in for Unity's InputField: an editable text box: text (cut to characterLimit when set, shown on its Text
// component, reported through onValueChanged); it is focused once selected, until another control is.
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class InputField : Selectable
	{
		public class OnChangeEvent : UnityEvent<string>
		{
		}

		string value = "";

		public int characterLimit { get; set; }
		public Text textComponent { get; }
		public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

		public string text
		{
			get { return value; }
			set
			{
				string newValue = value ?? "";
				if (characterLimit > 0 && newValue.Length > characterLimit)
					newValue = newValue.Substring(0, characterLimit);
				if (newValue == this.value)
					return;
				this.value = newValue;
				if (textComponent != null)
					textComponent.text = newValue;
				onValueChanged.Invoke(newValue);
			}
		}

		public bool isFocused
		{
			get { return currentSelected == this && IsActive(); }
		}
	}
}
