using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// BestEffortBackgroundWorker.cs
/// Helper class for running background tasks on a single worker thread,
/// dropping tasks when too many are queued.
/// </summary>
public class BestEffortBackgroundWorker : MonoBehaviour
{
    // How many background tasks are allowed to be queued before later tasks
    // get discarded without running.
    const int MaxQueueLength = 3;

    // Threads can't be stopped when the Unity script is destroyed.  So, we create
    // a signal that is sent if the MonoBehaviour is destroyed, and the worker
    // thread checks it each time it wakes up.
    [HideInInspector] public BackgroundWorkerShouldExitSignal ThisThreadShouldExitSignal;

    /// <summary>
    /// Helper to allow the "last" BestEffortBackgroundWorker to exit when a new one
    /// is instantiated.  This isn't perfect, but it's enough to make sure that we
    /// don't leak threads during a debugging session.
    /// </summary>
    private static BestEffortBackgroundWorker currentBestEffortBackgroundWorker;
    /// <summary>
    /// Static so that creating a new instance can stop the previous thread.
    /// </summary>
    private static Thread currentBackgroundThread;
    private static BackgroundWorkerShouldExitSignal currentBackgroundThreadShouldExitSignal;

    /// <summary>
    /// Lock protects both backgroundTaskQueue (read and write)
    /// and foregroundTaskQueue (read and write).
    /// </summary>
    private object taskQueueAccessLock = new object();

    /// <summary>
    /// Queue up no work beyond the maximum, to ensure
    /// we do no work if a large number of tasks get queued
    /// quickly.
    /// The background thread will run tasks in this queue.
    /// </summary>
    private Queue<TaskDescriptor> backgroundTaskQueue = new Queue<TaskDescriptor>(MaxQueueLength);

    /// <summary>
    /// The background thread adds to the foreground task queue,
    /// and the main Unity thread must process the foreground
    /// task queue checking for work to perform regularly.
    /// </summary>
    private Queue<TaskDescriptor> foregroundTaskQueue = new Queue<TaskDescriptor>();

    /// <summary>
    /// Signals the background worker thread to wake up and see
    /// if there is more background work.
    /// I.e., "wake up" the background tasks.
    /// </summary>
    private AutoResetEvent backgroundWakeUpTrigger = new AutoResetEvent(false);

    /// <summary>
    /// Notes that the Unity thread should run foreground continuation
    /// handlers for various background work.
    /// I.e., "wake up the foreground".
    /// </summary>
    private AutoResetEvent foregroundWakeUpTrigger = new AutoResetEvent(false);

    /// <summary>
    /// Helper class for tracking whether to shut down worker thread when
    /// the BestEffortBackgroundWorker is destroyed.
    /// </summary>
    public class BackgroundWorkerShouldExitSignal
    {
        /// <summary>
        /// Written with Interlocked.Exchange and read with Interlocked.Read, so the worker thread
        /// sees the change without a lock.
        /// </summary>
        private long shouldExit = 0; // This is set to 1 when we get destroyed.
        /// <summary>
        /// Sets an event to wake up the thread and make it exit.
        /// </summary>
        private AutoResetEvent backgroundWorkerWakeupTrigger;

        public BackgroundWorkerShouldExitSignal(AutoResetEvent backgroundWorkerWakeupTrigger)
        {
            this.backgroundWorkerWakeupTrigger = backgroundWorkerWakeupTrigger;
        }

        /// <summary>
        /// Should be read by the thread with volatile semantics.
        /// </summary>
        public bool ShouldExit
        {
            get
            {
                return Interlocked.Read(ref shouldExit) == 1L;
            }
        }

        /// <summary>
        /// Should be called by main Unity thread to signal the thread should exit.
        /// </summary>
        public void SendSignal()
        {
            Interlocked.Exchange(ref shouldExit, 1L);
            // Wakes the worker, which may be blocked in WaitOne, so it can see ShouldExit and
            // leave its loop.
            backgroundWorkerWakeupTrigger.Set();
        }
    }

    enum CallbackType
    {
        Background, Foreground
    }

    struct TaskDescriptor
    {
        public Action BackgroundThreadAction;
        public Action<bool> ForegroundThreadContinuation;
    }

    void Update()
    {
        // Process foreground tasks if the background thread has signaled it wants us to.
        // Also, don't block to do work if there's nothing to do.
        if (foregroundWakeUpTrigger.WaitOne(0))
        {
            RunAllQueuedTasks(CallbackType.Foreground);
        }
    }

    void OnDestroy()
    {
        // If the game tries to shut down, then exit the background thread.
        DisposeAnyExistingBackgroundThread_CallOnUIThread();
    }

    private static void DisposeAnyExistingBackgroundThread_CallOnUIThread()
    {
        // Only signals a thread that is still running. The references are cleared so the signal is
        // sent at most once.
        if (currentBackgroundThread != null && currentBackgroundThreadShouldExitSignal != null && currentBackgroundThread.IsAlive)
        {
            currentBackgroundThreadShouldExitSignal.SendSignal();
            currentBackgroundThreadShouldExitSignal = null;
            currentBackgroundThread = null;
        }
    }

    public static BestEffortBackgroundWorker Instance
    {
        get
        {
            if (currentBestEffortBackgroundWorker == null)
            {
                // Stops any thread left from an earlier instance before a new thread is started.
                DisposeAnyExistingBackgroundThread_CallOnUIThread();
                
                // Code for making singleton
                var go = new GameObject("BestEffortBackgroundWorker_" + DateTime.Now.Ticks);
                // The name gets a Ticks suffix so successive instances have distinct GameObject
                // names.
                var result = currentBestEffortBackgroundWorker = go.AddComponent<BestEffortBackgroundWorker>();
                currentBackgroundThreadShouldExitSignal
                    = new BackgroundWorkerShouldExitSignal(result.backgroundWakeUpTrigger);
                result.ThisThreadShouldExitSignal = currentBackgroundThreadShouldExitSignal;
                // Each instance owns one dedicated thread. All of its background tasks run there
                // one after another.
                currentBackgroundThread = new Thread(BackgroundThreadStart);
                currentBackgroundThread.Start(result);
            }
            return currentBestEffortBackgroundWorker;
        }
    }

    public void AddBestEffortTask(Action possiblyInvokedBackgroundTask, Action<bool> foregroundThreadContinuation) {
        bool wasAdded;
        lock (taskQueueAccessLock) {
            // A full queue rejects the task instead of growing. Example: with 3 tasks pending, a
            // fourth is dropped.
            if (backgroundTaskQueue.Count < MaxQueueLength) {
                backgroundTaskQueue.Enqueue(new TaskDescriptor
                {
                    BackgroundThreadAction = possiblyInvokedBackgroundTask,
                    ForegroundThreadContinuation = foregroundThreadContinuation
                });

                // Tells the background thread that there is work available.
                // Must be done after the task is enqueued.
                backgroundWakeUpTrigger.Set();
                wasAdded = true;
            } else {
                wasAdded = false;
            }
        }
        if (!wasAdded &&
            foregroundThreadContinuation != null) {
            // A dropped task gets its continuation called right away with false, on the caller's
            // thread.
            foregroundThreadContinuation(false);
        }
    }

    // Static method used as the thread start; the worker instance is
    // passed as the parameter.
    static void BackgroundThreadStart(object startParam) {
        // The instance arrives as an object parameter. A null start parameter ends the thread
        // immediately.
        var typedStartParam = (BestEffortBackgroundWorker)startParam;
        if (typedStartParam == null) {
            return;
        }
        typedStartParam.RunDispatchLoop();
    }

    private void RunDispatchLoop() {
        // Run until killed
        while (true) {
            try {
                // Blocks until work is enqueued or the exit signal is sent.
                backgroundWakeUpTrigger.WaitOne();
                // Exit is checked before any work, so a woken thread stops without running the
                // tasks still queued.
                if (ThisThreadShouldExitSignal.ShouldExit) {
                    break;
                }
                // The AutoResetEvent merges several Sets into one wake-up, so the whole queue is
                // drained each time.
                RunAllQueuedTasks(CallbackType.Background);
            }
            catch (Exception) {
                // Best effort: keep the loop running.
            }
        }
    }

    // Run all the tasks queued up in the queue for the given callback type,
    // until the queue is empty.
    private void RunAllQueuedTasks(CallbackType callbackType) {
        // Both queues share one lock. The same draining loop serves the worker thread and the
        // Unity thread.
        var taskQueue = callbackType == CallbackType.Background ? backgroundTaskQueue : foregroundTaskQueue;
        while (true) {
            TaskDescriptor nextTask;
            var hasTask = false;
            lock (taskQueueAccessLock) {
                if (taskQueue.Count > 0) {
                    nextTask = taskQueue.Dequeue();
                    hasTask = true;
                } else {
                    nextTask = default(TaskDescriptor);
                }
            }

            // The task runs outside the lock so it can enqueue further tasks without deadlocking.
            if (hasTask) {
                if (callbackType == CallbackType.Background) {
                    RunBackgroundTaskNow(nextTask);
                } else {
                    // Only tasks whose background part ran reach this queue, so the continuation
                    // always gets true here.
                    try {
                        RunForegroundTaskNow(nextTask, true);
                    } catch {
                        // Leaves the trigger set so the remaining continuations run next frame.
                        foregroundWakeUpTrigger.Set();
                        throw;
                    }
                }
            } else {
                break;
            }
        }
    }

    // Synchronously runs a task queued on the background thread queue.
    // If it has a continuation, then also queues the foreground task.
    // If the background task throws, the exception is queued to be
    // rethrown on the foreground thread.
    private void RunBackgroundTaskNow(TaskDescriptor task) {
        try {
            task.BackgroundThreadAction();

            // If there's a continuation on the foreground thread, queue it up.
            if (task.ForegroundThreadContinuation != null) {
                // The continuation is queued only after the background action succeeded.
                QueueForegroundTaskFromBackgroundThread(task);
            }
        }
        catch (Exception ex) {
            // Queue up the exception to be rethrown on the main thread.
            QueueForegroundTaskFromBackgroundThread(new TaskDescriptor
            {
                ForegroundThreadContinuation = ignored => { throw ex; }
            });
        }
    }

    // Synchronously runs a task queued on the foreground thread queue.
    private void RunForegroundTaskNow(TaskDescriptor nextTask, bool didExecuteBackgroundTask) {
        // The continuation must not be null. Null continuations are never queued: a background
        // failure queues a rethrowing one instead.
        nextTask.ForegroundThreadContinuation(didExecuteBackgroundTask);
    }

    // Queues a task up to run in a future Unity frame on the foreground thread,
    // and signals the foregroundWakeUpTrigger.
    private void QueueForegroundTaskFromBackgroundThread(TaskDescriptor task) {
        lock (taskQueueAccessLock) {
            foregroundTaskQueue.Enqueue(task);
        }
        // Set after enqueuing, so Update's WaitOne(0) never wakes to an empty queue for this task.
        foregroundWakeUpTrigger.Set();
    }
}
