/*
 * Lets a coroutine wait, checking once per frame, until the task's IsDone is true.
 */
using System.Collections;

public static class BackgroundTaskUtils
{
	public static IEnumerator ToEnumeratorForCoroutine(this IBackgroundTask backgroundTask)
	{
		while (!backgroundTask.IsDone)
		{
			yield return null;
		}
	}
}
