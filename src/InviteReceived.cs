/*
 * Holds an invite read from a database row: its guid, its status mapped from lowercase stored
 * text, and invite details parsed from the info_json column. ParseStatusTextFromDb and
 * FormatStatusTextForDb are inverse mappings over the three statuses.
 */
using UnityEngine;
using System;

public class InviteReceived {
	public enum InviteStatus {
		New,
		Accepted,
		Declined,
	}

	public InviteReceived(SQLiteQuery fromRow) {
		InviteGuid = fromRow.GetString("invite_guid");
		Status = ParseStatusTextFromDb(fromRow.GetString("invite_status"));
		InfoFromJson = JsonUtils.Parse<Sync.InviteInfo>(fromRow.GetString("info_json"));
	}

	public string InviteGuid { get; private set; }
	public InviteStatus Status { get; private set; }
	public Sync.InviteInfo InfoFromJson { get; private set; }

	/// <summary>
	/// Matching is exact and case-sensitive, so "New" throws; a null text is reported as "(null)"
	/// in the exception message.
	/// </summary>
	public static InviteStatus ParseStatusTextFromDb(string statusText) {
		switch (statusText) {
			case "new": return InviteStatus.New;
			case "accepted": return InviteStatus.Accepted;
			case "declined": return InviteStatus.Declined;
			default: throw new ArgumentException("Unknown invite status text: " + (statusText == null ? "(null)" : statusText));
		}
	}

	public static string FormatStatusTextForDb(InviteStatus status) {
		switch (status) {
			case InviteStatus.New: return "new";
			case InviteStatus.Accepted: return "accepted";
			case InviteStatus.Declined: return "declined";
			default:
				throw new System.ArgumentException("Unexpected invite status: " + status.ToString());

		}
	}

}
