using System;
using LinqUtils;
using UnityEngine;

/// <summary>
/// A combination of color, gloss and reflection, basically. Plus metadata like ID and unlock price.
///
/// It might look a bit odd compared with the rest of the codebase, but this is how it sort of should have
/// been written from the start, as an enumerable class, plus a known instance.
/// </summary>
[Serializable]
public struct CarPaintStyle
{
    public static CarPaintStyle[] KnownStyles;

    private const int PriceFree = 0;
    private const int PriceLow = 200;
    private const int PriceMed = 500;
    private const int PriceHigh = 900;

    /// <summary>
    /// Matches the old AI_CarColourGroup
    /// </summary>
    public static CarPaintStyle DrivingSchoolCarStyle;

    public CarPaintStyleName StyleName;

    public string DisplayName;

    public int UnlockPriceCoins;

    public Color BodyColor;
    [Range(0, 5)]
    public float BodySpecularExponent;
    [Range(0, 1)]
    public float BodySpecularStrength;
    [Range(0, 3)]
    public float BodyReflectionStrength;

    /// <summary>
    /// The SKU that needs to be unlocked, or null if this is available from the start.
    /// </summary>
    [HideInInspector]
    public string UnlockableItemSkuOrNull;

    /// <summary>
    /// Parses the hex string up front, so a bad colour throws during static construction.
    /// </summary>
    public CarPaintStyle(CarPaintStyleName name, string skuOrNull, string displayName, string bodyColorHex, float bodySpecularExponent, float bodySpecularStrength, float bodyReflectionStrength, int unlockPriceCoins) : this(name, skuOrNull, displayName, ParseHexColor(bodyColorHex), bodySpecularExponent, bodySpecularStrength, bodyReflectionStrength, unlockPriceCoins)
    {
    }

    public CarPaintStyle(CarPaintStyleName name, string skuOrNull, string displayName, Color bodyColor, float bodySpecularExponent, float bodySpecularStrength, float bodyReflectionStrength, int unlockPriceCoins)
    {
        // Any non-null SKU must carry the paint prefix; null means the style starts unlocked.
        if (skuOrNull != null && !skuOrNull.StartsWith(UnlockedItem.SkuPrefix.Paint))
        {
            throw new ArgumentException("Car paint styles must have either no SKU (if they start unlocked), or a SKU beginning with: " + UnlockedItem.SkuPrefix.Paint);
        }

        StyleName = name;
        UnlockableItemSkuOrNull = skuOrNull;
        UnlockPriceCoins = unlockPriceCoins;
        DisplayName = displayName;
        BodyColor = bodyColor;
        BodySpecularExponent = bodySpecularExponent;
        BodySpecularStrength = bodySpecularStrength;
        BodyReflectionStrength = bodyReflectionStrength;
    }

    static CarPaintStyle()
    {
        // Specular, gloss, reflection
        // Spec is how shiny, gloss is how focussed it is, how mirror like, and reflection is how colorful/bright (among other values)

        // Config updated from the Excel sheet "2016-12-05 prices and unlocks"

        KnownStyles = new[] {
            new CarPaintStyle(CarPaintStyleName.White,           null,      "Arctic",       "#4A4A4A", 0.25f, 0.71f, 1.29f, PriceFree),
            new CarPaintStyle(CarPaintStyleName.Black,           null,      "Panther",      "#000000", 2.59f, 0.33f, 0.99f, PriceFree),
            new CarPaintStyle(CarPaintStyleName.Red,            "p-Red",     "Sporty Red",   "#140101", 0.30f, 0.45f, 1.24f, PriceLow),
            new CarPaintStyle(CarPaintStyleName.Blue,           "p-Blue",    "True Blue",    "#030112", 0.42f, 0.49f, 1.14f, PriceLow),
            new CarPaintStyle(CarPaintStyleName.DarkGray,       "p-GrDa",    "Coal",         "#3A3737", 0.84f, 0.27f, 0.99f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.YellowMatte,    "p-YeMt",    "Banana",       "#181700", 0.18f, 0.43f, 1.19f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.RacingGreen,    "p-GreR",    "Racing Green", "#051C08", 0.52f, 0.22f, 0.96f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.MediumGray,     "p-GrMe",    "Executive",    "#6B6D76", 0.67f, 0.17f, 0.99f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.Copper,         "p-Copp",    "Copper",       "#883D06", 0.68f, 0.57f, 0.99f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.RedDark,        "p-RdDa",    "Velvet",       "#340003", 0.40f, 0.17f, 0.99f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.BlueDark,       "p-BlDa",    "Night Blue",   "#03010E", 0.54f, 0.22f, 0.99f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.BlueGray,       "p-BlGr",    "Cloudy Sky",   "#05070B", 0.54f, 0.54f, 1.24f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.Silver,         "p-Silv",    "Silver",       "#9BA7B2", 0.80f, 0.68f, 1.29f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.Green,          "p-GreS",    "Snake",        "#031C0E", 1.22f, 0.41f, 0.69f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.RedSlightMetal, "p-RdMe",    "Magnet",       "#C30202", 0.71f, 0.49f, 1.24f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.WhitePearl,     "p-Perl",    "Pearl",        "#484652", 0.24f, 0.65f, 1.29f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.SilverMetallic, "p-SvM1",    "Platinum",     "#9BA7B2", 1.80f, 0.68f, 1.29f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.BlueSlightMetal,"p-BlMe",    "Electric",     "#2513B0", 1.13f, 0.59f, 1.24f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.BlueGrayDark,   "p-BlGD",    "Dark Sky",     "#25273A", 0.63f, 0.32f, 0.84f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.Aqua,           "p-Aqua",    "Sea",          "#1B7FBB", 0.58f, 0.18f, 1.24f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.YellowSlightMetal,"p-YeMe",  "Buttercup",    "#454301", 0.40f, 0.54f, 1.19f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.Orange,         "p-Oran",    "Sunset",       "#B04500", 0.38f, 0.45f, 1.24f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.SilverVeryMetallic,"p-SvM2", "Spoon",        "#5F666C", 1.05f, 0.80f, 0.64f, PriceMed),
            new CarPaintStyle(CarPaintStyleName.CherryMetal,    "p-ChMe",    "Cherry",       "#8C0722", 0.76f, 0.54f, 0.99f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.PurpleExoticMetal,"p-PpMe",  "Exotic",       "#340A2F", 1.25f, 0.94f, 0.99f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.Gold,           "p-Gold",    "Bling",        "#C1AC08", 1.00f, 0.60f, 1.19f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.WhiteGold,      "p-GdWh",    "White Gold",   "#DEF1A7", 1.42f, 0.63f, 1.24f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.RoseGold,       "p-GdRe",    "Rose Gold",    "#FFCECE", 1.42f, 0.63f, 1.24f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.Pink,           "p-Pink",    "Babydoll",     "#381325", 0.18f, 0.69f, 1.24f, PriceHigh),
            new CarPaintStyle(CarPaintStyleName.RoughGreen,     "p-GrRo",    "Army",          "#323D23", 0.83f, 0.58f, 0,    PriceHigh), // reflectivity value was blank - default to 0 for no reflection. Driving school car.
        };

        // Must run after KnownStyles is assigned, since ByName searches that array.
        DrivingSchoolCarStyle = ByName(CarPaintStyleName.RoughGreen);

        var knownStylesWithSku = KnownStyles.Where(x => x.UnlockableItemSkuOrNull != null);

        // Check for duplicates etc:
        knownStylesWithSku.ToDictionary(x => x.UnlockableItemSkuOrNull, x => x);
    }

    /// <summary>
    /// Generate a random style which is not "special", e.g. not the tournament taxi/ambulance/police.
    /// </summary>
    public static CarPaintStyle GetRandomStyle()
    {
        // Upper bound is treated as exclusive, so every index from 0 to Length - 1 can be picked,
        // with equal odds.
        int index = NumericUtils.ThreadSafeRandomInRange(0, KnownStyles.Length);
        return KnownStyles[index];
    }

    /// <summary>
    /// Chooses a style according to a curve relating NPC skill (1-0) to a distribution of car paints from least to most expensive
    /// </summary>
    public static CarPaintStyle ChooseRandomCarPaintForNpcSkill(float npcSkill)
    {
        // Create a normal distribution around an average style ranging from least to most expensive.
        // The width of the distribution is equal to 40% of the total car count.
        // By weighting the probabilities we can still skew paint style towards the users skill as defined in their Ai Personality.
        float stdDev = 0.4f * KnownStyles.Length;
        // Skill 1 centres on the last, most expensive entry and skill 0 on the first; with 30
        // styles, skill 0.5 gives round(0.5 * 29) = 14 (14.5 rounds to even).
        int meanStyleIndex = Mathf.RoundToInt(npcSkill * (KnownStyles.Length - 1));
        return KnownStyles.SelectRandomItem((styleIndex, style) =>
        {
            // Create normal distribution and return probability of selecting based on styleIndex
            float x = (styleIndex - meanStyleIndex) / stdDev;
            // Unnormalised Gaussian weight: 1 at the mean, about 0.37 one stdDev away; with 30
            // styles stdDev is 12, so an index 12 away weighs exp(-1).
            return Mathf.Exp(-x * x);
        });
    }

    /// <summary>
    /// Returns the name of this style if it's the same as a known style, i.e. if a known style would look the same.
    /// (Can return null sometimes)
    /// </summary>
    public CarPaintStyleName? ToNameIfKnown()
    {
        for (int i = 0; i < KnownStyles.Length; i++)
        {
            // First match wins, so two styles that look the same always report the earlier name.
            if (AppearsIdenticalTo(KnownStyles[i]))
            {
                return KnownStyles[i].StyleName;
            }
        }
        // Null when no known style has these exact colour and float values, e.g. after
        // hand-tweaking in the Inspector.
        return null;
    }

    public static CarPaintStyle ByName(CarPaintStyleName name)
    {
        int index = Array.FindIndex(KnownStyles, s => s.StyleName == name);
        if (index < 0)
        {
            // An unknown name falls back to the first entry rather than throwing.
            index = 0; // default to arctic
        }
        return KnownStyles[index];
    }

    public override bool Equals(object obj)
    {
        if (!(obj is CarPaintStyle))
        {
            return false;
        }
        var other = (CarPaintStyle) obj;
        // Unlike AppearsIdenticalTo, this also compares name, display name, SKU and price.
        return StyleName == other.StyleName
               && DisplayName == other.DisplayName
               && UnlockableItemSkuOrNull == other.UnlockableItemSkuOrNull
               && UnlockPriceCoins == other.UnlockPriceCoins
               && AppearsIdenticalTo(other);
    }

    public bool AppearsIdenticalTo(CarPaintStyle other)
    {
        // Exact float comparison, so values that differ only by rounding do not count as
        // identical.
        return BodyColor == other.BodyColor
            && BodySpecularExponent == other.BodySpecularExponent
            && BodySpecularStrength == other.BodySpecularStrength
            && BodyReflectionStrength == other.BodyReflectionStrength;
    }

    public override int GetHashCode()
    {
        int hash = 17;
        hash = hash * 23 + StyleName.GetHashCode();
        // Throws if DisplayName is null, e.g. on a default-constructed struct.
        hash = hash * 23 + DisplayName.GetHashCode();
        // Null SKU hashes like an empty string so the free styles do not throw here.
        hash = hash * 23 + (UnlockableItemSkuOrNull ?? string.Empty).GetHashCode();
        hash = hash * 23 + UnlockPriceCoins.GetHashCode();
        hash = hash * 23 + BodyColor.GetHashCode();
        hash = hash * 23 + BodySpecularExponent.GetHashCode();
        hash = hash * 23 + BodySpecularStrength.GetHashCode();
        hash = hash * 23 + BodyReflectionStrength.GetHashCode();

        return hash;
    }

    public static Color ParseHexColor(string hexColor)
    {
        Color color;
        // Throws rather than falling back to a default colour when the string cannot be parsed.
        if (!hexColor.TryParseHtmlStringAllowingBackgroundThread(out color))
        {
            throw new ArgumentException("Couldn't parse colour: " + hexColor);
        }

        return color;
    }
    private static float Byte255ToFloat01(byte val)
    {
        return val/255f;
    }
}
