/*
 * Downloads groups of files from URLs with Unity's WWW, polls them from the frame loop, and writes
 * each finished file to disk on a background worker. StartDownloads builds a BatchDownload, starts
 * every FileDownload in it, and adds the batch to a watch list. Update calls Poll on each watched
 * batch and, once the batch's status leaves InProgress, disposes it and stops watching it. Poll
 * folds the status of each file into batch status and progress, fires the complete or error
 * callback, and queues one disk write the first time it sees a file has succeeded.
 * StartReplayDownloads skips replays already stored locally and drops callbacks once a given event
 * has occurred.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LinqUtils;
using UnityEngine;

public class DownloadManager : MonoBehaviour
{
	public enum DownloadStatus
	{
		InProgress,
		Succeeded,
		Failed
	}

	/// <summary>
	/// Treats a set of file downloads as one unit. Status and progress change only when Poll, Abort
	/// or a failed disk write runs, and Poll does nothing once the status has left InProgress.
	/// </summary>
	public class BatchDownload : IDisposable
	{
		private Action _onBatchComplete;

		private Action<string> _onBatchError;

		public IList<FileDownload> Files { get; private set; }

		public IList<FileDownload> FinishedFiles { get; private set; }

		public DownloadStatus BatchStatus { get; private set; }

		public float BatchProgress { get; private set; }

		public BatchDownload(IEnumerable<FileDownload> files, Action onBatchComplete, Action<string> onBatchError)
		{
			Files = new List<FileDownload>(files);
			FinishedFiles = new List<FileDownload>(Files.Count);
			saveFileToDiskTasks = new List<IBackgroundTask>();
			BatchStatus = DownloadStatus.InProgress;
			BatchProgress = 0f;
			_onBatchComplete = onBatchComplete;
			_onBatchError = onBatchError;
		}

		/// <summary>
		/// Marks the batch failed and reports "Aborted" without disposing the files; a watched
		/// batch is then disposed and removed by the next Update.
		/// </summary>
		public void Abort()
		{
			BatchStatus = DownloadStatus.Failed;
			if (_onBatchError != null)
			{
				_onBatchError("Aborted");
			}
		}

		/// <summary>
		/// Holds one write task per succeeded file; the batch cannot reach Succeeded until every
		/// one of them is done.
		/// </summary>
		private IList<IBackgroundTask> saveFileToDiskTasks;

		/// <summary>
		/// Static, so disk writes from all batches run one at a time.
		/// </summary>
		private static object WriteFileLock = new object();

		public void Poll()
		{
			if (BatchStatus != DownloadStatus.InProgress)
			{
				return;
			}
			// Progress is the mean of per-file progress, with succeeded files counted as 1.
			// Example: three files, one done and two at 0.5, gives (1 + 0.5 + 0.5) / 3 ≈ 0.67.
			int count = Files.Count;
			bool anyFileInProgress = false;
			float progressSum = 0f;
			for (int i = 0; i < count; i++)
			{
				FileDownload fileDownload = Files[i];
				switch (fileDownload.Status)
				{
				// The first failed file fails the whole batch and ends the poll before progress is
				// updated.
				case DownloadStatus.Failed:
					BatchStatus = DownloadStatus.Failed;
					if (_onBatchError != null)
					{
						_onBatchError(fileDownload.ErrorInfo);
					}
					return;
				case DownloadStatus.InProgress:
					anyFileInProgress = true;
					progressSum += fileDownload.Progress;
					break;
				case DownloadStatus.Succeeded:
					progressSum += 1f;
					// FinishedFiles makes sure each file is saved once, even though Poll sees the
					// same succeeded file on every later call.
					if (!FinishedFiles.Contains(fileDownload))
					{
						FinishedFiles.Add(fileDownload);
						SaveFileToDisk(fileDownload);
					}
					break;
				}
			}
			// The batch stays InProgress while any download or disk write is pending. An empty
			// batch takes the else branch on its first poll, so the division by a zero count is
			// never reached.
			if (anyFileInProgress || saveFileToDiskTasks.Any((IBackgroundTask x) => !x.IsDone))
			{
				BatchStatus = DownloadStatus.InProgress;
				BatchProgress = progressSum / (float)count;
			}
			else
			{
				BatchStatus = DownloadStatus.Succeeded;
				BatchProgress = 1f;
				if (_onBatchComplete != null)
				{
					_onBatchComplete();
				}
			}
		}

		public void Dispose()
		{
			for (int i = 0; i < Files.Count; i++)
			{
				Files[i].Dispose();
			}
		}

		/// <summary>
		/// Queues the write on the background worker. The directory is created first, then the
		/// bytes are written. If the write throws, the batch is marked failed and the exception
		/// text goes to the error callback.
		/// </summary>
		private void SaveFileToDisk(FileDownload file)
		{
			// The bytes are read here, on the polling thread, before the background task runs.
			byte[] fileBytes = file.DownloadedBytes;
			saveFileToDiskTasks.Add(BackgroundWorker.Instance.ExecuteBackgroundTask(delegate
			{
				lock (WriteFileLock)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(file.SaveAsFilePath));
					File.WriteAllBytes(file.SaveAsFilePath, fileBytes);
				}
			}, delegate
			{
			}, delegate(Exception ex)
			{
				BatchStatus = DownloadStatus.Failed;
				if (_onBatchError != null)
				{
					_onBatchError(ex.ToString());
				}
			}, null));
		}
	}

	/// <summary>
	/// Wraps one WWW request. Status reads InProgress until StartDownload runs, and once the
	/// request is done it is Failed if error is non-empty and Succeeded otherwise.
	/// </summary>
	public class FileDownload : IDisposable
	{
		private WWW _www;

		public string Url { get; private set; }

		public string SaveAsFilePath { get; private set; }

		public float Progress
		{
			get
			{
				return (_www != null) ? _www.progress : 0f;
			}
		}

		public byte[] DownloadedBytes
		{
			get
			{
				return (_www != null) ? _www.bytes : null;
			}
		}

		public string ErrorInfo
		{
			get
			{
				return (_www != null) ? _www.error : null;
			}
		}

		public DownloadStatus Status
		{
			get
			{
				if (_www == null)
				{
					return DownloadStatus.InProgress;
				}
				if (_www.isDone)
				{
					return (!string.IsNullOrEmpty(_www.error)) ? DownloadStatus.Failed : DownloadStatus.Succeeded;
				}
				return DownloadStatus.InProgress;
			}
		}

		public FileDownload(string url, string saveAsFilePath)
		{
			Url = url;
			SaveAsFilePath = saveAsFilePath;
		}

		public void StartDownload()
		{
			_www = new WWW(Url);
		}

		/// <summary>
		/// Needs StartDownload to have run first, because _www is null until then.
		/// </summary>
		public void Dispose()
		{
			_www.Dispose();
		}
	}

	private List<BatchDownload> _batchesToWatch = new List<BatchDownload>();

	/// <summary>
	/// Update loops over this copy because CancelDownloads removes batches from _batchesToWatch
	/// during the loop.
	/// </summary>
	private List<BatchDownload> _batchesToWatchTempCopy = new List<BatchDownload>();

	private void Update()
	{
		if (_batchesToWatch.Count <= 0)
		{
			return;
		}
		_batchesToWatchTempCopy.Clear();
		_batchesToWatchTempCopy.AddRange(_batchesToWatch);
		for (int i = 0; i < _batchesToWatchTempCopy.Count; i++)
		{
			BatchDownload batchDownload = _batchesToWatchTempCopy[i];
			batchDownload.Poll();
			if (batchDownload.BatchStatus != DownloadStatus.InProgress)
			{
				CancelDownloads(batchDownload);
			}
		}
		_batchesToWatchTempCopy.Clear();
	}

	/// <summary>
	/// Replays already present in internal storage are left out. Once discardIfEvent has occurred,
	/// both callbacks are dropped, but the downloads themselves carry on.
	/// </summary>
	public BatchDownload StartReplayDownloads(IEventTracker discardIfEvent, IEnumerable<Sync.ReplayDownloadUrl> replaysToDownload, Action onBatchComplete, Action<string> onBatchError)
	{
		string internalStoragePath = StoragePaths.GetInternalStoragePath_CallOnUIThread();
		List<FileDownload> files = replaysToDownload.Where((Sync.ReplayDownloadUrl r) => !ReplayStore.HasReplayLocally(internalStoragePath, r.replayGuid)).Select((Sync.ReplayDownloadUrl r) => new FileDownload(r.downloadUrl, ReplayStore.GetReplayFilePath(internalStoragePath, r.replayGuid))).ToList();
		return StartDownloads(files, delegate
		{
			if (!discardIfEvent.HasOccurred)
			{
				onBatchComplete();
			}
		}, delegate(string message)
		{
			if (!discardIfEvent.HasOccurred)
			{
				onBatchError(message);
			}
		});
	}

	public BatchDownload StartDownloads(IEnumerable<FileDownload> files, Action onBatchComplete, Action<string> onBatchError)
	{
		BatchDownload batchDownload = new BatchDownload(files, onBatchComplete, onBatchError);
		foreach (FileDownload file in batchDownload.Files)
		{
			file.StartDownload();
		}
		_batchesToWatch.Add(batchDownload);
		return batchDownload;
	}

	/// <summary>
	/// Disposes the WWW of every file, including downloads still in flight, and stops polling the
	/// batch.
	/// </summary>
	public void CancelDownloads(BatchDownload batchToCancel)
	{
		batchToCancel.Dispose();
		_batchesToWatch.Remove(batchToCancel);
	}
}
