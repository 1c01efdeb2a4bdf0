// Stand-in for Stan's Assets' GooglePlayConnectionResult: the outcome of a Google Play sign-in attempt.
public class GooglePlayConnectionResult
{
	public const string SUCCESS = "SUCCESS";

	public readonly string code;

	public GooglePlayConnectionResult(string code)
	{
		this.code = code;
	}

	public bool IsSuccess
	{
		get { return code == SUCCESS; }
	}
}
