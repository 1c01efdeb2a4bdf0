/*
 * Holds inspector-assigned pane references. Panes reach each other through MenuManager.Panes and
 * cast to the concrete type when they need its members.
 */
using UnityEngine;

public class MenuPanes : MonoBehaviour
{
    public MenuPaneBase Pane_GameMode;
    public MenuPaneBase Pane_NameEntry;
    public MenuPaneBase Pane_SinglePlayerLeaguesList;
    public MenuPaneBase Pane_SinglePlayerLeagueTable;
    public MenuPaneBase Pane_SinglePlayerSeasonStarting;
    public MenuPaneBase Pane_RaceStarting;
    public MenuPaneBase Pane_GlobalMultiplayerHome;
    public MenuPaneBase Pane_GlobalMultiplayerLevelStarting;
    public MenuPaneBase Pane_MultiplayerHome;
    public MenuPaneBase Pane_MultiplayerFriendsLeagueTable;
    public MenuPaneBase Pane_PreRaceCarSelection;
    public MenuPaneBase Pane_QuickRace;
}
