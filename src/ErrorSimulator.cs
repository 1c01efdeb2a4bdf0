/*
 * Each public method produces one kind of diagnostic event on demand: a Unity log at info, warning
 * or error level, a logged exception, an exception thrown to the caller, a null dereference, or a
 * server-side error request.
 */
using System;
using UnityEngine;

/// <summary>
/// Triggers simulated log messages and errors, for testing error reporting.
/// </summary>
public class ErrorSimulator : MonoBehaviour
{
    public void SimulateLogInfo()
    {
        Debug.Log("Simulated log INFO");
    }

    public void SimulateLogWarning()
    {
        Debug.LogWarning("Simulated log WARNING");
    }

    public void SimulateLogError()
    {
        Debug.LogError("Simulated log ERROR");
    }

    public void SimulateLogException()
    {
        Debug.LogException(new SimulatedException("Simulated log EXCEPTION"));
    }

    public void SimulateThrowUnhandledException()
    {
        throw new SimulatedException("Simulated UNHANDLED EXCEPTION");
    }

    public void SimulateUnhandledNullReferenceException()
    {
        object ignored = null;
        // Calling ToString through a null reference throws NullReferenceException, so the log
        // below runs only if that throw does not happen.
        var fail = ignored.ToString();

        Debug.Log("Attempt to trigger NullReferenceException somehow failed. This should never happen. null.ToString() returned " + fail);
    }

    public void SimulateBackendError()
    {
        // The POST to the test endpoint is made from a background task, not on the calling thread.
        BackgroundWorker.Instance.ExecuteBackgroundTask(() =>
        {
            ApiRequest.MakeApiRequestVoid(
                ApiRequestMethod.POST,
                "/account/testError");
        });
    }

    private class SimulatedException : Exception
    {
        public SimulatedException(string message)
            : base(message)
        {
        }
    }
}
