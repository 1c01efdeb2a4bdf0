/// <summary>
/// The names of the known paint styles (CarPaintStyle.KnownStyles). Unnamed marks a paint read
/// back from a serialised car code.
/// </summary>
public enum CarPaintStyleName {
	Unnamed,
	White,
	Black,
	Red,
	Blue,
	DarkGray,
	YellowMatte,
	RacingGreen,
	MediumGray,
	Copper,
	RedDark,
	BlueDark,
	BlueGray,
	Silver,
	Green,
	RedSlightMetal,
	WhitePearl,
	SilverMetallic,
	BlueSlightMetal,
	BlueGrayDark,
	Aqua,
	YellowSlightMetal,
	Orange,
	SilverVeryMetallic,
	CherryMetal,
	PurpleExoticMetal,
	Gold,
	WhiteGold,
	RoseGold,
	Pink,
	RoughGreen
}
