using System;
using System.Collections.Generic;
using System.Text;
using LinqUtils;
using UnityEngine;

/// <summary>
/// Events are queued here and sent in batches of up to 10 as JSON.
/// </summary>
public static class AnalyticsSubmitter
{
    public static QueuedSubmitter<AnalyticsEntry> SubmissionQueue = new QueuedSubmitter<AnalyticsEntry>(
        maxQueueLength: 50,
        numItemsInBatch: 10,
        initialBatchDelaySeconds: 3.0f,
        maxDelayBetweenSubmitsSeconds: 20.0f,
        batchToWwwArgsSelector: batch => {
            // Serialise the batch and the shared values into JSON
            // This is specifically not using the default JSON serialisation because that was converting all numbers to strings.
            // The analytics backend needs to be able to end up with numeric rather than string typed properties,
            // as the backend simplistically uses the DB property type detected by the first value it saw (and neither
            // strings nor string-encoded floats refine correctly with a bigint column type).

            var entries = batch.Buffer.Take(batch.PopulatedLength).ToList();
            // Only the first PopulatedLength slots of Buffer belong to this batch.
            var url = ApiRequest.EventLoggerUrlBase + "/event";
            // SharedAnalyticsInfo is built when a batch is sent, so the device and referrer values
            // are those at send time rather than when each event was recorded.
            var data = Encoding.UTF8.GetBytes(new { shared = new SharedAnalyticsInfo(), events = entries }.Stringify());
            var headers = new Dictionary<string, string> { { "Content-Type", "application/json" }, };
            return new WWW(url, data, headers);
        });

    public static void Submit(string eventType, IDictionary<string, object> values)
    {
        var entry = new AnalyticsEntry(eventType, values);

        var lockableSubmissionQueue = SubmissionQueue.QueuedItems_AccessOnlyWithLock;
        lock (lockableSubmissionQueue) {
            // Once the queue holds MaxQueueLength entries (50), new events are dropped without
            // notice.
            if (lockableSubmissionQueue.Count < SubmissionQueue.MaxQueueLength) {
                lockableSubmissionQueue.Enqueue(entry);
            }
        }
    }

    /// <summary>
    /// These field names become the keys of the "shared" JSON object in every batch. Renaming one
    /// changes what the backend receives.
    /// </summary>
    private class SharedAnalyticsInfo
    {
        public string client;
        public string deviceId;
        public string model;
        public string os;
        public string referrer;
        public string sig;

        public SharedAnalyticsInfo()
        {
            this.client = BuildInfo.Current.Version;
            // Because of this call, batchToWwwArgsSelector has to run on the UI thread.
            this.deviceId = DeviceUniqueId.Get_CallOnUIThread();
            this.model = SystemInfo.deviceModel;
            this.os = SystemInfo.operatingSystem;
            this.referrer = UnityPrefs.DeepLinkingReferrer;
            this.sig = UnityPrefs.ObfuscatedAdIDs;
        }
    }

    public class AnalyticsEntry
    {
        public string type;
        public IDictionary<string, object> values;

        public AnalyticsEntry(string type, IDictionary<string, object> values)
        {
            this.type = type;
            // The caller's dictionary is kept by reference, so later changes to it show up in the
            // queued entry.
            this.values = values;
        }
    }
}
