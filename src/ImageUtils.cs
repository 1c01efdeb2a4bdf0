using System;
using UnityEngine;

/// <summary>
/// Decodes a base64 image into a new texture. Null or empty input returns null, and if decoding
/// throws, the exception is logged and null is returned.
/// </summary>
public static class ImageUtils
{
	public static Texture2D ToTexture2DOrNull(string imageBase64)
	{
		if (string.IsNullOrEmpty(imageBase64))
		{
			return null;
		}
		try
		{
			// LoadImage resizes this 2×2 placeholder texture to the decoded image's size.
			Texture2D texture2D = new Texture2D(2, 2);
			texture2D.LoadImage(Convert.FromBase64String(imageBase64));
			return texture2D;
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			return null;
		}
	}
}
