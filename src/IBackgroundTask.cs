/// <summary>
/// Work started by BackgroundWorker that callers poll until it is done.
/// </summary>
public interface IBackgroundTask {
	bool IsDone { get; }
}
