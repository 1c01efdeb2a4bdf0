/// <summary>
/// An event that may have happened, read from any thread (see EventTracker).
/// </summary>
public interface IEventTracker {
	bool HasOccurred { get; }
}
