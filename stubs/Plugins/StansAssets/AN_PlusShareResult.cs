// Stand-in for Stan's Assets' AN_PlusShareResult: whether a Google+ share succeeded.
public class AN_PlusShareResult
{
	public bool IsSucceeded { get; private set; }

	public AN_PlusShareResult(bool isSucceeded)
	{
		IsSucceeded = isSucceeded;
	}
}
