/*
 * Maps one chat-message row to read-only properties. The author comes from
 * Driver.FromCurrentRowDetectingType, so the row must also carry the driver columns, at least
 * driver_type, driver_guid and nationality.
 */
using UnityEngine;

public class ChatMessage {
	public ChatMessage(SQLiteQuery fromRow) {
		chatMessageClientId = fromRow.GetInteger("chat_message_client_id");
		leagueGuid = fromRow.GetString("league_guid");
		sequenceNumber = fromRow.GetInteger("sequence_number");
		author = Driver.FromCurrentRowDetectingType(fromRow);
		postedDateTicks = fromRow.GetLong("posted_date_ticks");
		messageText = fromRow.GetString("message_text");
	}

	public int chatMessageClientId { get; private set; }
	public string leagueGuid { get; private set; }
	public int sequenceNumber { get; private set; }
	public Driver author { get; private set; }
	public long postedDateTicks { get; private set; }
	public string messageText { get; private set; }
}
