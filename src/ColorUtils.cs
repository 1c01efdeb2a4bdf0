using UnityEngine;
using System.Text.RegularExpressions;

public static class ColorUtils
{
    private static readonly Regex parseHtmlString = new Regex(
        @"^\#?([0-9a-f]{2})([0-9a-f]{2})([0-9a-f]{2})([0-9a-f]{2})?$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Like ColorUtility.TryParseHtmlString for "#RRGGBB" or "#RRGGBBAA" (the # is optional), but
    /// without the Unity API, so it can run on any thread.
    /// </summary>
    public static bool TryParseHtmlStringAllowingBackgroundThread(this string hex, out Color color)
    {
        var match = parseHtmlString.Match(hex);
        color = new Color(0, 0, 0, 1);
        if (!match.Success)
            return false;
        color = new Color(ParseHex255AsFloat01(match.Groups[1].Value), ParseHex255AsFloat01(match.Groups[2].Value), ParseHex255AsFloat01(match.Groups[3].Value),
            match.Groups[4].Success ? ParseHex255AsFloat01(match.Groups[4].Value) : 1f);
        return true;
    }

    public static Color ColorWithAlpha(this Color baseColor, float alpha)
    {
        return new Color(baseColor.r, baseColor.g, baseColor.b, alpha);
    }

    public static string ToHtmlStringRGBAllowingBackgroundThread(Color color)
    {
        // Uses floor, so 1.0 gives FF and 0.5 gives 7F. It avoids the Unity API so it can run on
        // any thread.
        return string.Format("{0:X2}{1:X2}{2:X2}",
            Mathf.FloorToInt(color.r * 255f),
            Mathf.FloorToInt(color.g * 255f),
            Mathf.FloorToInt(color.b * 255f));
    }
    
    /// <summary>
    /// Return a simpe midpoint average of the RGB components.
    /// Could do something fancier with color perception like
    /// https://stackoverflow.com/a/3118522
    /// </summary>
    /// <returns></returns>
    public static Color DesaturateSimple(Color col)
    {
        // Unweighted average. Example: (0.9, 0.3, 0.0) becomes 0.4 grey, with alpha kept.
        var grey = (col.r + col.g + col.b) / 3f;
        return new Color(grey, grey, grey, col.a);
    }
    /// <summary>
    /// Assumes a valid 2-char hex string and returns the float ranged on 0..1.
    /// </summary>    
    /// <param name="hex255">Hex value must be exactly 2 chars.</param>    
    private static float ParseHex255AsFloat01(string hex255)
    {
        // Example: "80" gives 128 / 255, about 0.502. Non-hex input throws FormatException.
        return int.Parse(hex255, System.Globalization.NumberStyles.HexNumber) / 255f;
    }
}
