/*
 * Chat tab for a league. It shows messages from the local database in pages of 20, fetches newer
 * ones from the server, and posts replies. Each load runs GetPageOfMessages off the UI thread for
 * a mapping mode (Replace, Prepend or Append), then ShowNewPageOfMessages updates the rows and
 * scroll position on the UI thread. The oldest and newest shown sequence numbers bound the queries
 * for older and newer pages. Fetching from the server also clears the parent pane's unread count.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Tab_MultiplayerChat : MonoBehaviour {
    /// <summary>
    /// Page size for all three local queries; an Append page that cannot fit every new message
    /// turns into a full Replace.
    /// </summary>
    private const int MaxMessagesPerPage = 20;

    public TextMeshProUGUI ReplyLabel;
    public Button SendButton;
    public InputField MessageInputField;
    public NetworkProblemBar NetworkProblemBar;
    public PullToRefresh PullToFetchNewMessages;
    public GameObject NoMessagesWatermark;
    public Tab_MultiplayerChat_MessageRow MessageTemplate;
    public GameObject ShowOlderMessagesButtonContainer;
    public ScrollRect ScrollRect;
    public Pane_MultiplayerFriendsLeagueTable ContainerPane;
    private string leagueGuid;
    /// <summary>
    /// Smallest sequence number shown; it is the lower bound for the next Prepend query. Show
    /// resets it to 0.
    /// </summary>
    private int oldestShownMessageSequenceNumber;
    /// <summary>
    /// Largest sequence number shown; it is the starting point for Append queries. Show resets it
    /// to 0.
    /// </summary>
    private int newestShownMessageSequenceNumber;
    /// <summary>
    /// Set on every Show. It is cleared only when a page loads while the pane reports unread
    /// messages; that happens once and triggers a server fetch.
    /// </summary>
    private bool isFirstDisplay;

    /// <summary>
    /// Resets the paging bounds, input state and labels, activates the tab and loads the most
    /// recent page with Replace.
    /// </summary>
    public void Show(string leagueGuid) {
        this.leagueGuid = leagueGuid;
        oldestShownMessageSequenceNumber = 0;
        newestShownMessageSequenceNumber = 0;
        
        ResetSendMessageUiState();
        ShowOlderMessagesButtonContainer.SetActive(false);
        
        CollectionUtils.MapCollectionToTemplateSiblings(new List<ChatMessage>(), MessageTemplate,
          (index, message, row) => {
            }
        );
        
        gameObject.SetActive(true);

        isFirstDisplay = true;
  
        ReplyLabel.text = string.Empty;
        NoMessagesWatermark.SetActive(false);

        DisplayMessagesFromLocalDb(CollectionUtils.MappingMode.Replace);
    }

    /// <summary>
    /// Input is trimmed, and an empty message just refocuses the field. While posting, input is
    /// disabled. On success, newer messages are fetched and ResetSendMessageUiState then clears the
    /// text and re-enables input. On failure, input is re-enabled but the text is kept.
    /// </summary>
    public void OnSendClicked() {
        var messageText = (MessageInputField.text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(messageText)) {
            MessageInputField.Select();
            return;
        }
        
        SendButton.interactable = false;
        MessageInputField.interactable = false;
        NetworkProblemBar.Hide();
        
        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                Chat.PostMessage(leagueGuid, messageText);
            },
            () => {
                BeginFetchNewerMessagesThenCallback(wasRequestedByUser: true, showSpinner: false, onCompletedCallbackOnUiThread: ResetSendMessageUiState);
            },
            (ex) => {
                Debug.LogException(ex);
                SendButton.interactable = true;
                MessageInputField.interactable = true;
                NetworkProblemBar.Show(NetworkProblemBar.Reason.ItDidNotWork);
            },
            ContainerPane.ExitEvent);
    }

    public void OnShowOlderMessagesClicked() {
        DisplayMessagesFromLocalDb(CollectionUtils.MappingMode.Prepend);
    }

    private void ResetSendMessageUiState() {
        SendButton.interactable = true;
        MessageInputField.interactable = true;
        MessageInputField.text = string.Empty;
    }

    public void OnRefreshRequestedByUser() {
        BeginFetchNewerMessagesThenCallback(wasRequestedByUser: true, showSpinner: true, onCompletedCallbackOnUiThread: null);
    }

    /// <summary>
    /// On success the unread count is zeroed. New messages are then shown with Append, which ends
    /// the spinner when the page loads; with none, the spinner ends here. On error a problem bar
    /// appears only for user-requested fetches. The callback runs on both paths.
    /// </summary>
    public void BeginFetchNewerMessagesThenCallback(bool wasRequestedByUser, bool showSpinner, Action onCompletedCallbackOnUiThread) {
        if (showSpinner) {
            PullToFetchNewMessages.RefreshStarted();
        }

        BackgroundWorker.Instance.ExecuteBackgroundTask(
            () => {
                return Chat.FetchNewerMessages(leagueGuid);
            },
            (fetchCount) => {
                ContainerPane.UnreadMessageCount = 0;

                if (fetchCount > 0) {
                    DisplayMessagesFromLocalDb(CollectionUtils.MappingMode.Append);
                } else {
                    PullToFetchNewMessages.RefreshCompleted();
                }
                
                if (onCompletedCallbackOnUiThread != null) {
                    onCompletedCallbackOnUiThread();
                }

                return;
            },
            (ex) => {
                Debug.LogException(ex);
                PullToFetchNewMessages.RefreshCompleted();
                if (wasRequestedByUser) {
                    NetworkProblemBar.Show(NetworkProblemBar.Reason.CannotSyncDueToNoNetworkConnection);
                }
                if (onCompletedCallbackOnUiThread != null) {
                    onCompletedCallbackOnUiThread();
                }
            },
            ContainerPane.ExitEvent);
    }

    /// <summary>
    /// Scrolls to the bottom (normalized position 0), skipped when inactive because coroutines need
    /// an active object.
    /// </summary>
    private void AnimateScrollToBottom() {
        if (!isActiveAndEnabled) {
            return;
        }
            
        StartCoroutine(AnimationUtils.AnimateScrollBarToPosition(ScrollRect, 0f, 0.5f));
    }

    /// <summary>
    /// The first load that finds unread messages starts a server fetch with a spinner. It then
    /// forces a layout pass so the jump to the bottom uses the new content height.
    /// </summary>
    private void DisplayMessagesFromLocalDb(CollectionUtils.MappingMode fetchMode) {
        BackgroundWorker.Instance.ExecuteBackgroundTask(() => GetPageOfMessages(fetchMode),
          (page) => {
              ShowNewPageOfMessages(page);
              PullToFetchNewMessages.RefreshCompleted();
              if (isFirstDisplay && ContainerPane.UnreadMessageCount > 0) {
                  isFirstDisplay = false;
                  OnRefreshRequestedByUser();

                  Canvas.ForceUpdateCanvases();
                  ScrollRect.verticalNormalizedPosition = 0f;
              }

              // The template is a sibling of the rows, so more than one child means at least one
              // message row.
              bool hasMessages = MessageTemplate.transform.parent.childCount > 1;
              ReplyLabel.text = hasMessages ? "Reply:" : "Chat:";
              NoMessagesWatermark.SetActive(!hasMessages);
          },
          (ex) => {
              Debug.LogException(ex);
              PullToFetchNewMessages.RefreshCompleted();
          },
          null);
    }

    /// <summary>
    /// For Prepend, the pixel offset from the bottom is recorded before the rows change. The pivot
    /// is set to the bottom so the content grows upward, then restored to the top, and the same
    /// offset is converted back. For example, content 1000 and view 400 at 0.5 give 300px; after
    /// growing to 1600, 300/1200 gives 0.25.
    /// </summary>
    private void ShowNewPageOfMessages(PageOfMessages page) {
        var scrollRectTransform = ScrollRect.GetComponent<RectTransform>();
        var viewRect = scrollRectTransform.rect;
        float verticalPositionForSpecificRow = (ScrollRect.content.rect.height - viewRect.height) * ScrollRect.verticalNormalizedPosition;

        if (page.DisplayMode == CollectionUtils.MappingMode.Prepend) {
            ScrollRect.content.pivot = Vector2.zero;
        }

        CollectionUtils.MapCollectionToTemplateSiblings(page.DisplayMode, page.Messages, MessageTemplate,
            (index, message, row) => {
                row.Populate(message);
            }
        );
        
        // Only Replace and Prepend can change the oldest row or whether older messages remain.
        if (page.DisplayMode == CollectionUtils.MappingMode.Replace || page.DisplayMode == CollectionUtils.MappingMode.Prepend) {
            if (page.Messages.Any()) {
                oldestShownMessageSequenceNumber = page.Messages.Min(x => x.sequenceNumber);
            }
            ShowOlderMessagesButtonContainer.SetActive(page.HasMore);
        }

        // Only Replace and Append can change the newest row.
        if (page.DisplayMode == CollectionUtils.MappingMode.Replace || page.DisplayMode == CollectionUtils.MappingMode.Append) {
            if (page.Messages.Any()) {
                newestShownMessageSequenceNumber = page.Messages.Max(x => x.sequenceNumber);
            }
        }
        

        Canvas.ForceUpdateCanvases();
        
        // Replace jumps straight to the bottom, while Append animates there.
        if (page.DisplayMode == CollectionUtils.MappingMode.Replace) {
            ScrollRect.verticalNormalizedPosition = 0f;
        } else if (page.DisplayMode == CollectionUtils.MappingMode.Prepend) {
            ScrollRect.content.pivot = Vector2.one;
            ScrollRect.verticalNormalizedPosition = verticalPositionForSpecificRow / (ScrollRect.content.rect.height - viewRect.height);
        } else if (page.DisplayMode == CollectionUtils.MappingMode.Append) {
            AnimateScrollToBottom();
        }
    }

    /// <summary>
    /// Runs off the UI thread. The returned mode may differ from the one requested.
    /// </summary>
    private PageOfMessages GetPageOfMessages(CollectionUtils.MappingMode displayMode) {
        bool hasMore;
        IList<ChatMessage> messages;
        switch (displayMode) {
            case CollectionUtils.MappingMode.Replace: {
                messages = GameDb.Instance.ChatGetMostRecentMessages(leagueGuid, MaxMessagesPerPage, out hasMore);
                break;
            }
            case CollectionUtils.MappingMode.Prepend: {
                messages = GameDb.Instance.ChatGetOlderMessages(leagueGuid, oldestShownMessageSequenceNumber, MaxMessagesPerPage, out hasMore);
                break;
            }
            case CollectionUtils.MappingMode.Append: {
                messages = GameDb.Instance.ChatGetNewerMessages(leagueGuid, newestShownMessageSequenceNumber, MaxMessagesPerPage, out hasMore);
                if (hasMore) {
                    displayMode = CollectionUtils.MappingMode.Replace; // Not all new messages fit on the page - need to reset from scratch
                }
                break;
            }
            default:
            throw new ArgumentException("Unknown mode: " + displayMode);
        }

        return new PageOfMessages() {
            Messages = messages,
            HasMore = hasMore,
            DisplayMode = displayMode,
        };
    }

    /// <summary>
    /// Carries a page and its final mapping mode from the background step to the UI step.
    /// </summary>
    private class PageOfMessages {
        public IList<ChatMessage> Messages;
        public bool HasMore;
        public CollectionUtils.MappingMode DisplayMode;
    }
}
