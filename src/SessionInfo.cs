/*
 * Static holder for one session-wide count of races started, starting at zero.
 */
using UnityEngine;

public static class SessionInfo {
	public static int NumRacesStarted = 0;
}	
