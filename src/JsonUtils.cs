using LitJson_UnsafeDoNotReferenceDirectly;

/// <summary>
/// Parses and serialises JSON with LitJson's JsonMapper, with every call under one shared lock so
/// only one thread uses the mapper at a time.
/// </summary>
public static class JsonUtils
{
	private static object litJsonAccessLock = new object();

	public static T Parse<T>(string json)
	{
		lock (litJsonAccessLock)
		{
			return JsonMapper.ToObject<T>(json);
		}
	}

	public static string Stringify(this object obj)
	{
		lock (litJsonAccessLock)
		{
			return JsonMapper.ToJson(obj);
		}
	}
}
