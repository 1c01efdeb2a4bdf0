/// <summary>
/// One paint offered in the paint picker, and whether the player still has to unlock it.
/// </summary>
public class PaintChoice
{
	public PaintChoice(CarPaintStyle paintStyle, bool isLocked)
	{
		PaintStyle = paintStyle;
		IsLocked = isLocked;
	}

	public CarPaintStyle PaintStyle { get; private set; }

	/// <summary>
	/// Cleared by the unlock overlay once the coins are spent.
	/// </summary>
	public bool IsLocked { get; set; }
}
