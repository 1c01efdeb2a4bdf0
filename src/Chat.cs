using System;

public static class Chat
{
    /// <exception cref="System.InvalidOperationException">Player needs to be in specified league for this request to work</exception>
    public static void PostMessage(string leagueGuid, string messageText)
    {
        ApiRequest.MakeApiRequestVoid(ApiRequestMethod.POST, "/chat/write/" + leagueGuid, new PostMessageRequest
        {
            messageText = messageText,
        });
    }

    /// <exception cref="System.InvalidOperationException">Player needs to be in specified league for this request to work</exception>
    public static int FetchNewerMessages(string leagueGuid)
    {
        // Asks only for messages newer than the highest sequence number stored locally, so repeat
        // calls fetch only new messages.
        int sinceSequenceNumber = GameDb.Instance.ChatGetMaxFetchedSequenceNumber(leagueGuid);
        FetchChatMessagesResponse response = ApiRequest.MakeApiRequest<FetchChatMessagesResponse>(ApiRequestMethod.POST, "/chat/fetch/" + leagueGuid + "?sinceNumber=" + sinceSequenceNumber);
        GameDb.Instance.ChatStoreFetchedMessages(leagueGuid, response.distinctAuthors, response.messages);
        // Returns the count of messages in this batch.
        return response.messages.Length; // should be zero most of the time
    }

    private class PostMessageRequest
    {
        public string messageText;
    }

    private class FetchChatMessagesResponse
    {
        public FetchedChatMessageAuthor[] distinctAuthors;
        public FetchedChatMessage[] messages;
    }

    public class FetchedChatMessage
    {
        public int sequenceNumber;
        public string driverGuid;
        public long postedDateTicks;
        public string messageText;
    }

    public class FetchedChatMessageAuthor
    {
        public string driverGuid;
        public string displayName;
        public string countryCode;
    }
}
