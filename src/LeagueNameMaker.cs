/*
 * Builds a random league name from a list of templates whose brace tokens are filled with random
 * words. The "year" token is added once, in the static constructor, from the current year. The
 * result is cut to the given maximum length.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public static class LeagueNameMaker
{
	private static Regex tokenRegex = new Regex(@"\{([^\}]+)\}");
	private static string[] Formats = new[]
	{
		"{noun} {competition}", 
		"{noun} {competitors}", 
		"{noun} {competition} {year}", 
		"{noun} {competitors} {year}", 

		"{adjective} {noun} {competition}", 
		"{adjective} {noun} {competitors}", 
		"{competition} of the {adjective} {noun}", 
		"{adjective} {competitors}", 
		"{adjective} {competitors} {year}", 
	};

	private static Dictionary<string, string[]> Values = new Dictionary<string, string[]>()
    {
        { "noun", new [] {"Potato", "Mushroom", "Skid", "Jump", "Drift", "Slide", "Crash", "Smash", "Thunder", "Lightning", "Wheel", "Trophy", "Gold", "Platinum", "Diamond"} },
        { "adjective", new [] {"Crazy", "Super", "Wonky", "Hyper", "Priceless", "Ultimate", "Professional", "Monstrous", "Extreme", "Mad", "Unreal", "Deranged", "Official"} },
        { "competition", new [] {"Challenge", "Smackdown", "Cup", "Finale", "Battle", "Showdown", "Competition", "Rodeo", "Contest", "Derby", "Frenzy", "Tour", "Series", "Tournament"} },
        { "competitors", new [] {"Masters", "Champions", "Legends", "Racers", "Kings", "Queens", "Professionals", "Rockstars", "Fools", "Challengers", "Rivals"} },
    };

	/// <summary>
	/// The year is read once, when the class is first used.
	/// </summary>
	static LeagueNameMaker()
	{
		Values.Add("year", new[] { DateTime.Now.Year.ToString() });
	}

	public static string MakeRandomLeagueName(int maxLength)
	{
        // For example "{adjective} {noun} {competition}" could become "Crazy Potato Cup".
        var finalString = Formats[NumericUtils.ThreadSafeRandomInRange(0, Formats.Length)];
        var tries = 0;
        // Each call replaces every token in one pass. Values contain no braces, so the second call
        // finds no match and ends the loop; the counter caps it at 11 calls.
        while (DoSingleReplacement(ref finalString, Values)) {
            tries++; // just in case
            if (tries > 10) break;
        }
		
        // The cut is a plain substring and may stop mid-word.
        if (finalString.Length > maxLength) {
            finalString = finalString.Substring(0, maxLength);
        }
		
		return finalString;
	}

	private static bool DoSingleReplacement(ref string format, Dictionary<string, 
		string[]> tokenValues)
	{
        bool didMatch = false;
		format = tokenRegex.Replace(format, (match) =>
		{
            didMatch = true;
			var tokenName = match.Groups[1].Value;
            if (tokenValues.ContainsKey(tokenName))
            {
                var possibleValues = tokenValues[tokenName];
                return possibleValues[NumericUtils.ThreadSafeRandomInRange(0, possibleValues.Length)];
            }
            else
            {
                // A token with no value list is removed, leaving its surrounding spaces.
                return string.Empty;
            }
		});
        return didMatch;
	}
}
