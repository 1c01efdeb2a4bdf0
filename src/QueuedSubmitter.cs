using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A bounded queue of items that are sent in batches, on the UI thread, some seconds after they
/// were queued. Callers enqueue under a lock on QueuedItems_AccessOnlyWithLock and check
/// MaxQueueLength themselves. Items leave the queue only once the request carrying them has
/// succeeded; a failed batch stays at the front of the queue for the next try.
/// </summary>
public class QueuedSubmitter<T>
{
	/// <summary>
	/// One reused buffer; only its first PopulatedLength slots belong to the batch being sent.
	/// </summary>
	public class Batch
	{
		public T[] Buffer;
		public int PopulatedLength;
	}

	public int MaxQueueLength { get; private set; }
	public Queue<T> QueuedItems_AccessOnlyWithLock { get; private set; }

	private readonly Batch batch;
	private readonly float initialDelaySeconds;
	private readonly float maxDelaySeconds;
	private readonly float submitTimeoutSeconds;
	private readonly Func<Batch, WWW> submitBatchFunc;
	private float currentDelaySeconds;

	/// <summary>
	/// The first scan happens initialBatchDelaySeconds after start; after a failed or empty scan
	/// the delay doubles, up to maxDelayBetweenSubmitsSeconds, and a success brings it back down.
	/// </summary>
	public QueuedSubmitter(int maxQueueLength, int numItemsInBatch, float initialBatchDelaySeconds, float maxDelayBetweenSubmitsSeconds, Func<Batch, WWW> batchToWwwArgsSelector)
		: this(maxQueueLength, numItemsInBatch, initialBatchDelaySeconds, maxDelayBetweenSubmitsSeconds, 0, batchToWwwArgsSelector)
	{
	}

	/// <summary>
	/// The queue is scanned every intervalBetweenQueueScanSecs; a request still unanswered after
	/// submitTimeoutSecs counts as failed.
	/// </summary>
	public QueuedSubmitter(int maxQueueLength, int batchSize, int submitTimeoutSecs, int intervalBetweenQueueScanSecs, Func<Batch, WWW> submitBatchFunc)
		: this(maxQueueLength, batchSize, intervalBetweenQueueScanSecs, intervalBetweenQueueScanSecs, submitTimeoutSecs, submitBatchFunc)
	{
	}

	private QueuedSubmitter(int maxQueueLength, int batchSize, float initialDelaySeconds, float maxDelaySeconds, float submitTimeoutSeconds, Func<Batch, WWW> submitBatchFunc)
	{
		this.MaxQueueLength = maxQueueLength;
		this.QueuedItems_AccessOnlyWithLock = new Queue<T>(maxQueueLength);
		this.batch = new Batch { Buffer = new T[batchSize] };
		this.initialDelaySeconds = initialDelaySeconds;
		this.maxDelaySeconds = maxDelaySeconds;
		this.submitTimeoutSeconds = submitTimeoutSeconds;
		this.submitBatchFunc = submitBatchFunc;
		this.currentDelaySeconds = initialDelaySeconds;

		// Built from a static field initialiser, which can run on any thread; the scans themselves
		// run on the UI thread because the submit functions create WWWs and read Unity state.
		BackgroundWorker.Instance.DispatchToForegroundThreadRegardlessOfCurrentThread(ScheduleNextScan);
	}

	private void ScheduleNextScan()
	{
		BackgroundWorker.Instance.CallbackOnForegroundThreadAfterDelay(ScanAndSubmit, currentDelaySeconds);
	}

	private void ScanAndSubmit()
	{
		// Items are copied, not dequeued: new items only join at the back, so the front of the
		// queue is still this batch when the response arrives.
		lock (QueuedItems_AccessOnlyWithLock)
		{
			batch.PopulatedLength = 0;
			foreach (T item in QueuedItems_AccessOnlyWithLock)
			{
				if (batch.PopulatedLength == batch.Buffer.Length)
					break;
				batch.Buffer[batch.PopulatedLength++] = item;
			}
		}

		if (batch.PopulatedLength == 0)
		{
			OnScanCompleted(false);
			return;
		}

		WWW www;
		try
		{
			www = submitBatchFunc(batch);
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			www = null;
		}

		if (www == null)
		{
			OnScanCompleted(false);
			return;
		}
		BackgroundWorker.Instance.StartCoroutine(AwaitResponse(www, batch.PopulatedLength));
	}

	private IEnumerator AwaitResponse(WWW www, int numItemsSent)
	{
		float giveUpAtUnscaledTime = submitTimeoutSeconds > 0 ? Time.unscaledTime + submitTimeoutSeconds : float.MaxValue;
		while (!www.isDone && Time.unscaledTime < giveUpAtUnscaledTime)
		{
			yield return null;
		}

		bool wasSent = www.isDone && string.IsNullOrEmpty(www.error);
		www.Dispose();
		if (wasSent)
		{
			lock (QueuedItems_AccessOnlyWithLock)
			{
				for (int i = 0; i < numItemsSent; i++)
				{
					QueuedItems_AccessOnlyWithLock.Dequeue();
				}
			}
		}
		OnScanCompleted(wasSent);
	}

	private void OnScanCompleted(bool wasSent)
	{
		// The buffer is not left holding references to items that may have left the queue.
		Array.Clear(batch.Buffer, 0, batch.Buffer.Length);
		currentDelaySeconds = wasSent ? initialDelaySeconds : Mathf.Min(currentDelaySeconds * 2, maxDelaySeconds);
		ScheduleNextScan();
	}
}
