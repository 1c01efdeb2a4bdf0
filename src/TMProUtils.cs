using System.Collections;
using TMPro;
using UnityEngine;

public static class TMProUtils {

	/// <summary>
	/// Returns an iterator that does nothing until the caller runs it, for example with
	/// StartCoroutine.
	/// </summary>
	public static IEnumerator CrossFadeToColor(this TextMeshProUGUI textMesh, Color toColor, float duration)
	{
		return CrossFadeToColorCoroutine (textMesh, toColor, duration);
	}

	public static IEnumerator CrossFadeAlpha(this TextMeshProUGUI textMesh, float toAlpha, float duration)
	{
		Color toColor = textMesh.color.ColorWithAlpha(toAlpha);
		return CrossFadeToColor (textMesh, toColor, duration);
	}

	// Constant fade time, not constant fade rate
	// If you call in the middle of StartColor->ToColor, it starts from the middle value and goes slower
	private static IEnumerator CrossFadeToColorCoroutine(TextMeshProUGUI textMesh, Color toColor, float duration)
	{
		// Unscaled time keeps the fade running while Time.timeScale is zero.
		float startTime = Time.unscaledTime;
		Color startColor = textMesh.color;
		float currentTime;

		while ((currentTime = Time.unscaledTime - startTime) <= duration)
		{
			textMesh.color = Color.Lerp(startColor, toColor, currentTime / duration);
			yield return null;
		}
		// Sets the exact target colour, since the last frame in the loop can stop short of it.
		textMesh.color = toColor;
	}
}
