// Stand-in for TextMesh Pro's TextOverflowModes: what text does when it does not fit its box.
namespace TMPro
{
	public enum TextOverflowModes
	{
		Overflow = 0,
		Ellipsis = 1,
		Masking = 2,
		Truncate = 3,
		ScrollRect = 4,
		Page = 5
	}
}
