/*
 * Fills one row of the league's player list with a flag, a display name, a location line and a
 * background colour. The local player's row is matched by DriverGuid and shows "You" with its own
 * colour instead of a location. Other rows join the non-empty city, region and country, replacing
 * a few country names with short forms.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class GlobalMultiplayerLevelStartingPlayer : MonoBehaviour
{
    public NationalityService NationalityService;
    public Image FlagImage;
    public TextMeshProUGUI DisplayName;
    public TextMeshProUGUI LocationText;
    public Image BackgroundImage;

    /// <summary>
    /// Only these two names are shortened; any other country appears as stored.
    /// </summary>
    private static Dictionary<string, string> CountryAbbreviations = new Dictionary<string, string> 
    { 
        { "United Kingdom", "UK" }, 
        { "United States", "USA" },
    };

    public void Populate(PcDriver driver, PcDriver playerDriver)
    {
        var isPlayerDriver = driver.DriverGuid == playerDriver.DriverGuid;

        // An unrecognised country code hides the flag rather than showing a stale sprite.
        var nationality = NationalityService.TryFindByCountryCode(driver.Nationality);

        if (nationality == null)
        {
            FlagImage.enabled = false;
        }
        else
        {
            FlagImage.enabled = true;
            FlagImage.sprite = nationality.FlagHires;
        }

        DisplayName.text = driver.FullNameFormatted;
        LocationText.text = isPlayerDriver ? "You" : CreateLocationText(driver.LocationOrNull);
        BackgroundImage.color = isPlayerDriver ? new Color(0.2784314f, 0.07058824f, 0.07058824f) : new Color(0.32941177f, 0.32941177f, 0.32941177f);
    }

    string CreateLocationText(PcDriverLocation loc)
    {
        // A driver without a location gets an empty line.
        if (loc == null) return string.Empty;

        var segments = new List<string>();
        if (!string.IsNullOrEmpty(loc.City)) segments.Add(loc.City);
        if (!string.IsNullOrEmpty(loc.Region)) segments.Add(loc.Region);
        // Example: "Springfield", "Ohio", "United States" gives "Springfield, Ohio, USA"; empty
        // parts are skipped along with their commas.
        if (!string.IsNullOrEmpty(loc.Country)) segments.Add(CountryAbbreviations.ContainsKey(loc.Country) ? CountryAbbreviations[loc.Country] : loc.Country);
        return string.Join(", ", segments.ToArray());
    }
}
