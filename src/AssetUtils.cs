/*
 * Gives a file path for a streaming asset by copying it into Unity's temporary cache, recopying
 * when the destination is missing or older than the source. The calling thread blocks: Unity paths
 * and time are fetched through the BackgroundWorker's foreground tasks, and the copy is a
 * main-thread WWW coroutine that the caller polls for.
 */
using UnityEngine;
using System.Collections;
using System.Threading;

public static class AssetUtils
{
	public static string GetPersistentDataPathForStreamingAsset(string fileName)
	{
		var pathInfo = BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() =>
		{
			return new { streamingAssets = Application.streamingAssetsPath, temporaryCache = Application.temporaryCachePath };
		});
		var sourcePath = System.IO.Path.Combine(pathInfo.streamingAssets, fileName);
		var destinationPath = System.IO.Path.Combine(pathInfo.temporaryCache, fileName);

		if (!System.IO.File.Exists(destinationPath) || System.IO.File.GetLastWriteTimeUtc(sourcePath) > System.IO.File.GetLastWriteTimeUtc(destinationPath))
		{
			CopyViaWWWApiAndBlockBackgroundThread(sourcePath, destinationPath);
		}

		return destinationPath;
	}

	const float CopyViaWWWTimeoutSeconds = 8;

	private static void CopyViaWWWApiAndBlockBackgroundThread(string sourcePath, string destinationPath)
	{
		// Deleting first means the poll below can only succeed once the coroutine has produced a
		// new file.
		if (System.IO.File.Exists(destinationPath))
		{
			System.IO.File.Delete(destinationPath);
		}
		BackgroundWorker.Instance.ExecuteForegroundTaskAndForget(() =>
		{
			BackgroundWorker.Instance.StartCoroutine(CopyViaWWWApi_ForegroundThread(sourcePath, destinationPath));
		});

		var beginUnscaledTime = GetUnscaledTime();
		do
		{
			if (System.IO.File.Exists(destinationPath))
			{
				return;
			}
			// Time is read through the foreground on each check; after 8 unscaled seconds without
			// the file, the method throws.
			Thread.Sleep(100);
		} while (GetUnscaledTime() - beginUnscaledTime < CopyViaWWWTimeoutSeconds);

		throw new System.InvalidOperationException(string.Format("Timed out waiting for foreground coroutine to copy streaming asset from {0} to {1}", sourcePath, destinationPath));
	}

	private static IEnumerator CopyViaWWWApi_ForegroundThread(string sourcePath, string destinationPath)
	{
		// Let's copy via WWW api on unity main thread
		var tempFilePath = destinationPath + ".tmp";
		if (System.IO.File.Exists(tempFilePath))
		{
			System.IO.File.Delete(tempFilePath);
		}
		var www = new WWW(sourcePath);
		yield return www;
		if (!string.IsNullOrEmpty(www.error))
		{
			// On error nothing is written, so the waiting thread eventually times out.
			Debug.LogError(string.Format("Failed to copy streaming asset from {0}: {1}", sourcePath, www.error));
			yield break;
		}
		// Writing to a .tmp file and then moving it means the destination appears only when
		// complete, which is what the poll waits for.
		System.IO.File.WriteAllBytes(tempFilePath, www.bytes);
		System.IO.File.Move(tempFilePath, destinationPath);
	}

	private static float GetUnscaledTime()
	{
		return BackgroundWorker.Instance.ExecuteForegroundTaskAndBlock(() =>
		{
			return Time.unscaledTime;
		});
	}
}
