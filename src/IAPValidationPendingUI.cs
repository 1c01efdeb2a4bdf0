/*
 * Shows a banner while coin purchases have receipts that still await server validation, and
 * retries validation on a timer. Refresh checks the database on a background thread and either
 * arms the banner with a retry deadline or hides it. Update redraws the countdown and calls
 * RetryNow once the deadline passes, even while the banner is closed. RetryNow validates all
 * pending receipts in the background. On success it shows the new balance for 8 seconds and then
 * Refresh runs again; on failure it reschedules 30 seconds out. All timing uses unscaled time, so
 * the menu's slow motion doesn't stretch it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class IAPValidationPendingUI : MonoBehaviour
{
    /// <summary>
    /// Seconds to wait after a failed validation attempt before Update retries on its own.
    /// </summary>
    private const float TimeBetweenAutoRetries = 30;

    public CanvasElementActivationManager CanvasElementActivationManager;
    public GameObject VisibleUI;
    public TMPro.TextMeshProUGUI Title;
    public TMPro.TextMeshProUGUI Description;
    public Button RetryButton;

    private bool validationIsInProgress;
    /// <summary>
    /// Unscaled time after which Update starts RetryNow, unless an attempt or success message is
    /// active.
    /// </summary>
    private float nextRetryTimeUnscaled;
    /// <summary>
    /// Zero means no success message; a positive value is the unscaled time when the message ends
    /// and Refresh runs again.
    /// </summary>
    private float displaySuccessMessageUntilTimeUnscaled;
    private UITextUpdater descriptionUpdater;
    /// <summary>
    /// Chooses between the countdown text and the connection warning after a failure.
    /// </summary>
    private bool hasRetriedAtLeastOnce;

    public void Refresh(int secondsUntilRetryIfNeeded)
    {
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            delegate
            {
                return GameDb.Instance.LoadIAPReceiptsBatchPendingValidation().Count > 0;
            },
            delegate(bool hasPendingReceipts)
            {
                if (hasPendingReceipts)
                {
                    // Flags are reset so Update shows a fresh countdown rather than the connection
                    // warning.
                    validationIsInProgress = false; // abort any ongoing
                    hasRetriedAtLeastOnce = false;
                    RetryButton.gameObject.SetActive(true);
                    RetryButton.interactable = true;
                    nextRetryTimeUnscaled = Time.unscaledTime + secondsUntilRetryIfNeeded;
                    // Zeroing this re-enables the automatic retry check at the end of Update.
                    displaySuccessMessageUntilTimeUnscaled = 0;
                    SetSelfIsActive(true);
                }
                else
                {
                    // No pending receipts; we can hide this UI if it made it to the screen.
                    SetSelfIsActive(false);
                }
            },
            null);
    }

    public void OnCloseClicked()
    {
        // Only the visible part is hidden; canvas activation and the retry timer in Update keep
        // going, so validation still continues in the background.
        VisibleUI.SetActive(false);
    }

    public void OnRetryClicked()
    {
        RetryNow();
    }

    void Update()
    {
        if (VisibleUI.activeSelf)
        {
            // While the success message is showing, text is left as RetryNow set it; once it
            // expires, Refresh rechecks for remaining receipts.
            if (displaySuccessMessageUntilTimeUnscaled > 0)
            {
                if (Time.unscaledTime > displaySuccessMessageUntilTimeUnscaled)
                {
                    Refresh(5);
                }
            }
            else
            {
                if (descriptionUpdater == null)
                {
                    // Created on first use, when Description is first redrawn.
                    descriptionUpdater = new UITextUpdater(Description, 100);
                }

                descriptionUpdater.BeginMutation();
                if (validationIsInProgress)
                {
                    Title.text = "Purchase pending";
                    descriptionUpdater.StringBuilder.Append("Contacting server...");
                }
                else
                {
                    // Rounded up, so 4.2 seconds left shows as 5 and the count reaches 1 before
                    // the retry fires.
                    int secondsUntilRetry = Mathf.CeilToInt(nextRetryTimeUnscaled - Time.unscaledTime);
                    // After a failure the next retry is 30 seconds out, so this holds for about
                    // the first 10 seconds. Failing at t=100 gives a deadline of 130. At t=105 the
                    // value is 25 and the warning shows; at t=111 it is 19 and the countdown
                    // shows.
                    if (hasRetriedAtLeastOnce && secondsUntilRetry >= 20)
                    {
                        // Has tried at least once, and the failure was recent.
                        Title.text = "Can't reach server";
                        descriptionUpdater.StringBuilder.Append("Please check your internet connection");
                    }
                    else
                    {
                        Title.text = "Purchase pending";
                        descriptionUpdater.StringBuilder.AppendFormat(
                            "Retrying in {0} second{1}...",
                            secondsUntilRetry,
                            secondsUntilRetry == 1 ? string.Empty : "s");
                    }
                }

                descriptionUpdater.EndMutation();
            }
        }

        // Runs outside the visibility check, so retries continue with the banner closed. The
        // success period and an attempt in flight both block a duplicate call.
        if (displaySuccessMessageUntilTimeUnscaled == 0 && !validationIsInProgress && Time.unscaledTime > nextRetryTimeUnscaled)
        {
            RetryNow();
        }
    }

    private void SetSelfIsActive(bool isActive)
    {
        this.VisibleUI.SetActive(isActive);
        // Both the visible object and its canvas activation are switched, so hiding also removes
        // it from the canvas element manager's active set.
        this.CanvasElementActivationManager.SetCanvasElementActivation(gameObject, isActive);
    }

    private void RetryNow()
    {
        // Set before the background work starts so Update can't launch a second attempt while this
        // one runs.
        validationIsInProgress = true;
        RetryButton.interactable = false;

        // This needs to be evaluated in the UI thread first...
        string deviceId = DeviceUniqueId.Get_CallOnUIThread();

        BackgroundWorker.Instance.ExecuteBackgroundTask(
            delegate
            {
                // ... then this is what we do in the background thread.
                const int secondsTimeoutAcrossOneentireCall = 60;
                // A false result is turned into an exception so the failure callback, not the
                // success one, handles it.
                bool didCompleteAll
                    = IAPValidation.ValidateAndGrantBenefitsForAllPendingReceipts(deviceId, secondsTimeoutAcrossOneentireCall);

                if (didCompleteAll)
                {
                    return GameDb.Instance.GetCoinsBalance();
                }
                else
                {
                    throw new Exception("Timed out in call to ValidateAndGrantBenefitsForAllPendingReceipts");
                }
            },
            delegate(int newCoinsBalance)
            {
                // Note: the caller might already be gone by the time this completes.
                if (VisibleUI != null)
                {
                    // Success.
                    Title.text = "Purchase completed";
                    Description.text = string.Format("You now have {0} coins", newCoinsBalance);
                    RetryButton.gameObject.SetActive(false);
                    // validationIsInProgress stays true here, so no retry fires during the
                    // 8-second message; Refresh clears it afterwards.
                    displaySuccessMessageUntilTimeUnscaled = Time.unscaledTime + 8;
                }
            },
            delegate (Exception error)
            {
                // Note: the caller might already be gone by the time this completes.
                if (VisibleUI != null)
                {
                    // Failure (typically timeout while network is down).
                    validationIsInProgress = false;
                    RetryButton.interactable = true;
                    nextRetryTimeUnscaled = Time.unscaledTime + TimeBetweenAutoRetries; // auto retry automatically, in case closed & reopened
                    hasRetriedAtLeastOnce = true;
                }
            });
    }
}
