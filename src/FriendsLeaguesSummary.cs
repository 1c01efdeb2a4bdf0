using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// This is a special DTO that's used for the results of two very specific
/// server calls used in UI: fetching the Friends Leagues, and searching
/// public leagues.  The intention of this DTO (and server support) is to
/// avoid making an expensive per-league DM server call just to show the
/// leagues in the UI.  As such, unlike normal League DTOs, this one doesn't
/// have a LeagueId, nor does it contain anything that isn't related to UI
/// or isn't the minimum necessary to fetch more info from (potentially
/// with confirmation / payment) to join the league.
/// </summary>
public class FriendsLeaguesSummary
{
    public FriendsLeaguesSummary(SQLiteQuery fromRow)
    {
        // Only the GUID is read, with no league id; joining goes through the GUID.
        LeagueGuid = fromRow.GetString("league_guid");
        LeagueName = fromRow.GetString("league_name");
        LapsPerRace = fromRow.GetInteger("laps_per_race");
        PlayerNumRacesCompleted = fromRow.GetInteger("num_completed_races");
        TotalRaces = fromRow.GetInteger("total_races");
        // The creator columns may be null in the row, so all three can be null.
        CreatedByDriverGuid = fromRow.GetStringWithNullCheck("created_by_driver_guid");
        CreatedByDisplayName = fromRow.GetStringWithNullCheck("created_by_display_name");
        CreatedByNationality = fromRow.GetStringWithNullCheck("created_by_nationality");
        // Stored as a tick count rather than a date, so callers convert it themselves.
        LastOpenedClientDateTicks = fromRow.GetLong("last_opened_client_date_ticks");
        // Comparing this with MaxChatMessageSeqNumFetched shows whether there are chat messages on
        // the server not yet fetched, e.g. 12 against 9 means three newer sequence numbers.
        ServerMaxChatMessageSeqNum = fromRow.GetInteger("server_max_chat_message_seq_num");

        // see comment on JoinedLeaguesStore.GetMaxChatMessageSeqNumFetched
        MaxChatMessageSeqNumFetched = fromRow.GetInteger("max_chat_message_seq_num_fetched");
    }

    public string LeagueGuid { get; private set; }
    public string LeagueName { get; private set; }
    public int LapsPerRace { get; private set; }
    public int PlayerNumRacesCompleted { get; private set; }
    public int TotalRaces { get; private set; }
    public string CreatedByDriverGuid { get; private set; }
    public string CreatedByDisplayName { get; private set; }
    public string CreatedByNationality { get; private set; }
    public long LastOpenedClientDateTicks { get; private set; }
    public int ServerMaxChatMessageSeqNum { get; private set; }
    public int MaxChatMessageSeqNumFetched { get; private set; }
}
