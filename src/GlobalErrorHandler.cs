/*
 * Catches Unity error and exception log messages from any thread and merges identical ones. It
 * keeps at most ten distinct entries in the QueuedSubmitter's queue, which submits them one at a
 * time as JSON POST requests to the event logger. Init must run once to subscribe; later calls do
 * nothing. The logging callback and the submitter share the queue, so every access to it locks on
 * the queue object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class GlobalErrorHandler
{
    private static bool isInitialised = false;

    /// <summary>
    /// maxQueueLength 10 is also the cap that RecordErrorThreaded enforces. batchSize 1 is why the
    /// submit function expects exactly one entry.
    /// </summary>
    public static QueuedSubmitter<ErrorLogEntry> SubmissionQueue = new QueuedSubmitter<ErrorLogEntry>(
        maxQueueLength: 10,
        batchSize: 1,
        submitTimeoutSecs: 3,
        intervalBetweenQueueScanSecs: 20,
        submitBatchFunc: batch =>
        {
            try
            {
                // Any other batch length throws, and the catch below turns that into a null
                // request.
                if (batch.PopulatedLength != 1)
                {
                    throw new InvalidOperationException("Unexpected batch length: " + batch.PopulatedLength);
                }

                ErrorLogEntry entry = batch.Buffer[0];
                // count is the number of identical errors merged into this entry before it was
                // sent.
                var json = new Dictionary<string, object> {
                    { "clientVersion", BuildInfo.Current.Version },
                    { "message", entry.Message },
                    { "stackTrace", entry.StackTrace },
                    { "count", entry.Count },
                    { "timeSinceStartup", Time.realtimeSinceStartup },
                    { "deviceId", DeviceUniqueId.Get_CallOnUIThread() },
                    { "deviceType", SystemInfo.deviceType.ToString() },
                    { "deviceModel", SystemInfo.deviceModel },
                    { "operatingSystem", SystemInfo.operatingSystem },
                    { "memorySize", SystemInfo.systemMemorySize },
                    { "gfxDeviceId", SystemInfo.graphicsDeviceID.ToString() }
                };
                string url = ApiRequest.EventLoggerUrlBase + "/log";
                byte[] stringBytes = Encoding.UTF8.GetBytes(JsonUtils.Stringify(json));
                var headers = new Dictionary<string, string>() { { "Content-Type", "application/json" } };
                // Passing a body to WWW makes it a POST request, which is handed back to the
                // submitter.
                return new WWW(url, stringBytes, headers);
            }
            catch (Exception) {
                // Any failure while building the request returns null instead of throwing out of
                // the submitter.
                return null;
            }
        }
    );

    /// <summary>
    /// One distinct error, identified by its message and stack trace. Count starts at 1 and changes
    /// only through IncrementCount.
    /// </summary>
    public class ErrorLogEntry
    {
        public ErrorLogEntry(string message, string stackTrace)
        {
            this.Message = message;
            this.StackTrace = stackTrace;
            this.Count = 1;
        }

        public string Message { get; private set; }
        public string StackTrace { get; private set; }
        public int Count { get; private set; }

        public void IncrementCount()
        {
            this.Count++;
        }
    }

    public static void Init()
    {
        if (!isInitialised)
        {
            isInitialised = true;
            // logMessageReceivedThreaded can fire on any thread, which is why the handlers below
            // touch only the locked queue.
            Application.logMessageReceivedThreaded += OnLogMessageReceivedThreaded;
        }
    }

    /// <summary>
    /// This may be called on a background thread, so we can't access Unity objects.
    /// </summary>
    private static void OnLogMessageReceivedThreaded(string condition, string stackTrace, LogType type)
    {
        // Only errors and exceptions are tracked.
        if ((type == LogType.Error) || (type == LogType.Exception)) {
            // Log, Warning and Assert messages are dropped.
            RecordErrorThreaded(condition, stackTrace);
        }
    }

    /// <summary>
    /// This may be called on a background thread, so we can't access Unity objects.
    /// </summary>
    private static void RecordErrorThreaded(string message, string stackTrace)
    {
        // The queue object itself is the lock, as the property name requires.
        var queue = SubmissionQueue.QueuedItems_AccessOnlyWithLock;
        lock (queue)
        {
            // Merge with an existing equivalent log item if there is one.
            ErrorLogEntry existingEntry = null;
            foreach (ErrorLogEntry logEntry in queue)
            {
                // Entries match only when both strings are exactly equal.
                bool isEquivalentEntry = (logEntry.Message == message) && (logEntry.StackTrace == stackTrace);
                if (isEquivalentEntry)
                {
                    existingEntry = logEntry;
                    break;
                }
            }
            if (existingEntry != null)
            {
                // Repeats take no extra queue slot. The same error logged five times before
                // submission becomes one entry with count 5.
                existingEntry.IncrementCount();
            }
            else if (queue.Count >= SubmissionQueue.MaxQueueLength)
            {
                // There are plenty of other errors waiting to be submitted, so ignore this one.
            }
            else
            {
                // A new entry is added only while fewer than ten are queued, so the eleventh
                // distinct error is dropped.
                queue.Enqueue(new ErrorLogEntry(message, stackTrace));
            }
        }
    }
}
