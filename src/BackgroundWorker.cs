using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// BackgroundWorker.cs
/// Helper class for doing work on a background thread, but with a callback
/// to the main Unity thread when it is finished.
/// </summary>
public class BackgroundWorker : MonoBehaviour
{
    #region Foreground thread and background thread work scheduling API

    /// <summary>
    /// The one-and-only shared BackgroundWorker instance.
    /// This instance contains a GameObject to hold the script.
    /// </summary>
    public static BackgroundWorker Instance
    {
        get
        {
            // First access creates a GameObject and reads Application.temporaryCachePath, both
            // Unity calls, so the first touch of Instance has to happen on the Unity thread.
            if (_instance == null)
            {
                // Code for making singleton
                var go = new GameObject("BackgroundWorker");
                _instance = go.AddComponent<BackgroundWorker>();
                // Captured once here so background threads can read the path later without calling
                // the Unity API themselves.
                ApplicationTemporaryCachePath = Application.temporaryCachePath;
            }
            return _instance;
        }
    }
    private static BackgroundWorker _instance;

    /// <summary>
    /// Returns the Application.temporaryCachePath, as a string.
    /// </summary>
    internal static string ApplicationTemporaryCachePath { get; private set; }

    void Start()
    {
        // Keeps the worker and its queues alive across scene loads. Otherwise queued callbacks
        // would be lost when a scene unloads.
        DontDestroyOnLoad(gameObject);
    }
    
    /// <summary>
    /// Asserts that the current code is running off the Unity thread.
    /// </summary>
    public static void AssertOnBackgroundThread()
    {
        // _isBackgroundThread is ThreadStatic and is only set by ExecuteBackgroundTask on pool
        // threads. Threads started any other way read false and count as foreground here.
        if (!_isBackgroundThread)
            throw new InvalidOperationException("This operation is only allowed on a background thread");
    }

    /// <summary>
    /// Asserts that the current code is running on the Unity thread.
    /// </summary>
    public static void AssertOnForegroundThread()
    {
        if (_isBackgroundThread)
            throw new InvalidOperationException("This operation is only allowed on a foreground thread");
    }

    /// <summary>
    /// A debugging helper method that is not allowed in shipping code.
    /// Always throws.
    /// </summary>
    /// <param name="callback"></param>
    public void FakeBackgroundTaskOnForegroundThread_DoNotUseInShippingCode(Action callback)
    {
        throw new System.InvalidOperationException("Do not call FakeBackgroundTaskOnForegroundThread_DoNotUseInShippingCode in shipping code.");
    }

    /// <summary>
    /// Executes a long-running task on a background thread, and optionally
    /// invokes a continuation callback when complete. The background action
    /// may safely access unthread-safe objects as long as it does not access
    /// properties which will change between this function call and invoking
    /// the callback. If there are any thread-safety violations when the background
    /// thread accesses non-thread-safe operations, you will get a crash within Unity code
    /// with a message about the main thread check failing.
    /// If an exception is thrown while the background task is executing, then instead
    /// of invoking the continuationOnForegroundThread callback, any exception is caught and
    /// passed to handleExceptionOnForegroundThread, or reported to the console with Debug.LogException.
    /// </summary>
    public IBackgroundTask ExecuteBackgroundTask(
        Action workOnBackgroundThread,
        Action continuationOnForegroundThread = null,
        Action<Exception> handleExceptionOnForegroundThread = null,
        IEventTracker discardResultWhen = null)
    {
        // Adapts the void form to the generic one. The work returns null and the continuation
        // ignores that value.
        return ExecuteBackgroundTask<object>(
            () => // Returns object.
            {
                workOnBackgroundThread();
                return null; // Cast to object.
            },
            continuationOnForegroundThread != null ? (ignored => continuationOnForegroundThread()) : (Action<object>)null,
            handleExceptionOnForegroundThread,
            discardResultWhen
        );
    }

    /// <summary>
    /// Queue up an action to happen on the Unity thread, but after
    /// a delay measured in unscaled time.
    /// </summary>
    /// <param name="callback"></param>
    /// <param name="delaySeconds"></param>
    public void CallbackOnForegroundThreadAfterDelay(Action callback, float delaySeconds)
    {
        AssertOnForegroundThread();
        // Unscaled time keeps running while timeScale is 0. Example: unscaledTime 10.0 with a
        // delay of 2.5 fires at 12.5 or later.
        var callbackAtUnscaledTime = Time.unscaledTime + delaySeconds;
        AddScheduledCallbackSorted(callbackAtUnscaledTime, callback);
        // The earliest due time is cached so Update compares one float instead of scanning the
        // list.
        if (callbackAtUnscaledTime < _nextScheduledCallbackUnscaledTime)
            _nextScheduledCallbackUnscaledTime = callbackAtUnscaledTime;
    }

    /// <summary>
    /// Allows a worker thread to queue a task to get processed sometime in the
    /// future on the main Unity thread.  This task is executed regardless of
    /// the current thread, and will not run inline, so it is safe to call under
    /// a lock.
    /// </summary>
    /// <param name="callback">task to run on the main thread</param>
    public void DispatchToForegroundThreadRegardlessOfCurrentThread(Action callback)
    {
        var workItem = new ForegroundWorkItem(() =>
            {
                callback();
                return null; // Cast to object.
            },
            false
        );
        // The lock is needed because pool threads add items concurrently. The item only runs in a
        // later Update, never inline.
        lock (_foregroundWorkItems) _foregroundWorkItems.Add(workItem);

    }

    /// <summary>
    /// Executes a long-running task on a background thread, and optionally
    /// invokes a callback on the Unity thread when complete.
    /// If there are any thread-safety violations when the background
    /// thread accesses non-thread-safe operations, you will get a crash within Unity code
    /// with a message about the main thread check failing.
    /// If an exception is thrown while the background task is executing, then instead of
    /// invoking the callback, the exception is propagated back to handleExceptionOnForegroundThread.
    /// </summary>
    public IBackgroundTask ExecuteBackgroundTask<T>(
        Func<T> workOnBackgroundThread,
        Action<T> handleResultOnForegroundThread = null,
        Action<Exception> handleExceptionOnForegroundThread = null,
        IEventTracker discardResultWhen = null)
    {
        // Signaled only after the foreground continuation or exception handler has finished, so
        // IsDone covers both stages.
        var workItemCompletion = new ManualResetEvent(false);
        ThreadPool.QueueUserWorkItem(
            startObj =>
            {
                try
                {
                    // Mark this thread as a background thread for the thread assertions.
                    _isBackgroundThread = true;

                    // Run the task.
                    var result = workOnBackgroundThread();
                    // Should the continuation be skipped?
                    // ASSUMPTION: discardResultWhen, if non-null, will be immutable after construction
                    // And thus allows us to read without locking.
                    var shouldSkipContinuation = discardResultWhen != null && discardResultWhen.HasOccurred;
                    if (handleResultOnForegroundThread != null && !shouldSkipContinuation)
                    {
                        ExecuteForegroundTaskAndForget(() =>
                        {
                            try
                            {                                
                                if (discardResultWhen == null || !discardResultWhen.HasOccurred)
                                    handleResultOnForegroundThread(result);
                            }
                            finally
                            {
                                // This is in a finally block so a throwing continuation still
                                // marks the task done. The exception itself then escapes from
                                // Update.
                                workItemCompletion.Set();
                            }
                        });
                    }
                    else
                    {
                        // With no continuation, or a discarded result, the task is done as soon as
                        // the work returns.
                        workItemCompletion.Set();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the work is handed to the Unity thread. The handler never
                    // runs on the pool thread.
                    ExecuteForegroundTaskAndForget(() =>
                    {
                        try
                        {
                            // ASSUMPTION: discardResultWhen, if non-null, will be immutable after construction
                            // And thus allows us to read without locking.
                            var shouldSkipHandler = discardResultWhen != null && discardResultWhen.HasOccurred;
                            if (handleExceptionOnForegroundThread != null && !shouldSkipHandler)
                                handleExceptionOnForegroundThread(ex);
                            else
                                Debug.LogException(ex);
                        }
                        finally
                        {
                            workItemCompletion.Set();
                        }
                    });
                }
            });

        // Callers poll IsDone. Nothing here blocks the caller.
        return new WaitHandleAsBackgroundTask(workItemCompletion);
    }

    /// <summary>
    /// Forwards operations onto the Unity thread, without waiting for
    /// them to complete.  Useful when you need to call something on
    /// the main Unity thread from a thread that may not be the main,
    /// but the caller does not need to wait until it was executed.
    /// The request will not be executed inline, so you can invoke
    /// this under locks.
    /// </summary>
    /// <param name="operation">action to be peformed on the Unity thread</param>
    public void ExecuteForegroundTaskAndForget(Action operation)
    {
        var workItem = new ForegroundWorkItem(() =>
        {
            operation();
            return null; // Cast to object.
        }, false);
        lock (_foregroundWorkItems) _foregroundWorkItems.Add(workItem);
    }

    /// <summary>
    /// Forwards operations onto the Unity thread.
    /// Exceptions are forwarded back to the original calling thread,
    /// and is thrown from ExecuteForegroundTaskAndBlock.
    /// The call will block on the background thread until it has completed.
    /// Useful when you need to call something on the main Unity thread
    /// from a thread that may not be the main.
    /// </summary>
    /// <param name="operation">The operation to perform.</param>
    public T ExecuteForegroundTaskAndBlock<T>(Func<T> operation)
    {
        // Calling this from the Unity thread would deadlock, because the item only runs from
        // Update on that same thread.
        AssertOnBackgroundThread();
        var workItem = new ForegroundWorkItem(() => operation(), true);

        // Send it to the main thread
        lock (_foregroundWorkItems) _foregroundWorkItems.Add(workItem);

        // An exception thrown by the operation is rethrown here, on the waiting thread.
        return (T)workItem.WaitResult();
    }



    /// <summary>
    /// Convenience method to launch a background task on the foreground thread, and
    /// then block on the current thread waiting for the background task to complete.
    /// You almost certainly don't want to call this in very many places; as it
    /// blocks the calling thread, so it's expected that you're
    /// already on a background thread.
    /// </summary>
    /// <param name="taskLauncherCalledOnForegroundThread"></param>
    public void BackgroundTaskLaunchAndAwaitChildTask(Func<IBackgroundTask> taskLauncherCalledOnForegroundThread)
    {
        var signalTask = ExecuteForegroundTaskAndBlock<IBackgroundTask>(taskLauncherCalledOnForegroundThread);
        // Completion is noticed up to 250 ms late because of the polling interval.
        while (!signalTask.IsDone)
        {
            // Block until the signalTask says it is done.
            // Don't use 100% CPU.
            Thread.Sleep(250);
        }
    }
    #endregion

    #region Internal implementation

    private struct ScheduledCallback
    {
        public float CallbackAtUnscaledTime;
        public Action CallbackAction;
    }

    /// <summary>
    /// Keeps the list in ascending time order. Equal times go after existing entries, so they fire
    /// in the order they were added. Example: inserting 3 into [1, 3, 5] lands at index 2.
    /// </summary>
    private void AddScheduledCallbackSorted(float callbackAtUnscaledTime, Action callback)
    {
        var callbackItem = new ScheduledCallback { CallbackAtUnscaledTime = callbackAtUnscaledTime, CallbackAction = callback };
        var list = _scheduledCallbacks;
        if (list.Count == 0)
        {
            list.Add(callbackItem);
            return;
        }
        
        
        var lastItem = list[list.Count - 1];
        // Fast path for the common case where each new callback is due no earlier than the last
        // one.
        if (lastItem.CallbackAtUnscaledTime <= callbackAtUnscaledTime)
        {
            list.Add(callbackItem);
            return;
        }
        for (var i = 0; i < list.Count; ++i)
        {
            if (list[i].CallbackAtUnscaledTime > callbackAtUnscaledTime)
            {
                list.Insert(i, callbackItem);
                return;
            }
        }
        // Cannot be reached: the last item is later than the new time, so the loop always finds a
        // slot.
        throw new InvalidOperationException("Somehow failed to find where to insert the scheduled callback. Shouldn't be possible.");
    }

    private class ForegroundWorkItem
    {
        private Func<object> _worker;
        private bool _callerWillWaitForResult;
        private object _workResult;
        private Exception _workException;
        private ManualResetEvent _manualResetEvent = new ManualResetEvent(false);

        public ForegroundWorkItem(Func<object> worker, bool willWaitForResult)
        {
            _worker = worker;
            _callerWillWaitForResult = willWaitForResult;
        }

        public void DoWork()
        {
            try
            {
                _workResult = _worker();
            }
            catch (Exception ex)
            {
                // Fire-and-forget items rethrow into Update. Items with a waiter store the
                // exception for WaitResult to throw.
                if (_callerWillWaitForResult)
                {
                    _workException = ex;
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                // This is in a finally block so a waiting thread is always released, even when the
                // work throws.
                _manualResetEvent.Set();
            }
        }

        public object WaitResult()
        {
            if (!_callerWillWaitForResult)
                throw new InvalidOperationException("You said you wouldn't wait for the result");
            _manualResetEvent.WaitOne();
            if (_workException != null)
                throw _workException;
            return _workResult;
        }
    }

    // Exposes a wait handle as an IBackgroundTask that is done once the handle is signaled.
    private class WaitHandleAsBackgroundTask : IBackgroundTask
    {
        public WaitHandleAsBackgroundTask(WaitHandle waitHandle)
        {
            _waitHandle = waitHandle;
        }
        /// <summary>
        /// WaitOne(0) tests the signal without blocking.
        /// </summary>
        public bool IsDone { get { return _waitHandle.WaitOne(0); } }
        private WaitHandle _waitHandle;
    }
    #endregion Internal implementation

    #region State
    /// <summary>
    /// Each thread gets its own copy, so the flag describes only the thread reading it.
    /// </summary>
    [ThreadStatic]
    private static bool _isBackgroundThread;
    List<ForegroundWorkItem> _foregroundWorkItems = new List<ForegroundWorkItem>();

    List<ScheduledCallback> _scheduledCallbacks = new List<ScheduledCallback>(10);
    float _nextScheduledCallbackUnscaledTime = float.MaxValue;
    #endregion

    void Update()
    {
        // The Count read outside the lock is only a hint; it is checked again under the lock.
        // Items are taken one at a time so the lock is not held while work runs, and work may
        // enqueue more. Items added during the drain run in this same frame.
        while (_foregroundWorkItems.Count > 0)
        {
            ForegroundWorkItem workItem = null;
            lock (_foregroundWorkItems)
            {
                if (_foregroundWorkItems.Count > 0)
                {
                    workItem = _foregroundWorkItems[0];
                    _foregroundWorkItems.RemoveAt(0);
                }
            }
            if (workItem != null)
            {
                workItem.DoWork();
            }
        }
        // At most one scheduled callback fires per frame. The next due time is updated before
        // invoking, so a callback that schedules another sees consistent state.
        if (Time.unscaledTime >= _nextScheduledCallbackUnscaledTime)
        {
            if (_scheduledCallbacks.Count == 0)
            {
                _nextScheduledCallbackUnscaledTime = float.MaxValue;
            }
            else
            {
                var nextCallback = _scheduledCallbacks[0];
                _scheduledCallbacks.RemoveAt(0);
                _nextScheduledCallbackUnscaledTime =
                    _scheduledCallbacks.Count == 0 ? float.MaxValue : _scheduledCallbacks[0].CallbackAtUnscaledTime;
                // WARNING: Invoking action could reenter Update(). But it is safe to callback and then loop around and find more
                // callbacks due to now.
                nextCallback.CallbackAction();
            }
        }
    }
}
