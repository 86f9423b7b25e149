/*
 * Formats a number of seconds as a clock string for UI labels, rounding to the nearest whole
 * second.
 */
using System;
using HDRPQuickStart;
using UnityEngine;
using UnityEngine.UI;

public class ParamFormatters
{
    public static string TimeInterval(float seconds)
    {
        TimeSpan ts = new TimeSpan(0, 0, 0, (int)Mathf.Round(seconds));
        return ts.ToString("mm':'ss");
    }

    public static Func<float, string> AnimationTime(UIParam<float> totalTimeParam)
    {
        return (seconds) =>
        {
            TimeSpan ts = new TimeSpan(0, 0, 0, (int)Mathf.Round(seconds));
            // The format is chosen when each label is drawn, from the current total, so 90 seconds
            // shows "01:30" unless the total is over 3600.
            return ts.ToString(totalTimeParam.Value > 3600f ? "hh':'mm':'ss" : "mm':'ss");
        };
    }
}
