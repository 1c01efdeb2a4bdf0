/*
 * Builds one RacingLine per spline in array order, optionally deactivates the spline objects once
 * all lines are built, and returns one line picked at random.
 */
using System;
using UnityEngine;

public class RacingLineSet
{
    public RacingLine[] RacingLines;

    public RacingLineSet(CurvySpline[] splines, bool alsoDeactivateSplines)
    {
        RacingLines = new RacingLine[splines.Length];
        for (int i = 0; i < splines.Length; i++)
        {
            RacingLines[i] = new RacingLine(splines[i]);
        }

        if (alsoDeactivateSplines)
        {
            for (int i = 0; i < splines.Length; i++)
            {
                splines[i].gameObject.SetActive(false);
            }
        }
    }

    public RacingLine ChooseRandomRacingLine()
    {
        // The integer overload excludes the upper bound, so r runs from 0 to Length-1; an empty
        // array yields 0 and throws below.
        var r = UnityEngine.Random.Range(0, RacingLines.Length);
        if (r < 0 || r >= RacingLines.Length)
        {
            throw new InvalidOperationException("Got invalid racing line index: " + r + " for array length + " + RacingLines.Length);
        }
        return RacingLines[r];
    }
}
