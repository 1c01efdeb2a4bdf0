/// <summary>
/// What a replayed car does once its recording runs out.
/// </summary>
public enum AfterEndBehaviour {
	Freeze,
	Hide,
	DriveFreely,
	ContinueRecording
}
