// Stand-in for Stan's Assets' SA_Singleton<T>: the one shared instance of a plugin class, made on first use.
public abstract class SA_Singleton<T> where T : SA_Singleton<T>, new()
{
	static readonly object creationLock = new object();
	static T shared;

	public static T Instance
	{
		get
		{
			lock (creationLock) {
				return shared ?? (shared = new T());
			}
		}
	}

	public static T instance
	{
		get { return Instance; }
	}
}
