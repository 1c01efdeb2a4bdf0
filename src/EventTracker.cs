/// <summary>
/// A one-way flag shared across threads: once SetHasOccurred runs, HasOccurred stays true, and both
/// reads and writes take the same lock.
/// </summary>
public class EventTracker : IEventTracker
{
	private bool hasOccurredFlag;

	private object readWriteLock = new object();

	public bool HasOccurred
	{
		get
		{
			lock (readWriteLock)
			{
				return hasOccurredFlag;
			}
		}
	}

	public void SetHasOccurred()
	{
		lock (readWriteLock)
		{
			hasOccurredFlag = true;
		}
	}
}
