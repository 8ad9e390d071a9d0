namespace Ralsaro.Helpers;

using System;

public static class MeterScale
{
    const double SilenceFloorDb = -60.0;

    public static string ToDbText(double level)
    {
        // Levels below 0.5 show as silence instead of a number near -60.
        if (level < 0.5)
            return "--";

        // Maps the 0..100 level linearly onto -60..0 dB: level 50 gives -30, level 100 gives 0.
        var db = (int)Math.Round(level * 0.6 + SilenceFloorDb);
        return $"{db}";
    }

    /// <summary>A linear peak on the same 0..100 scale: the inverse of <see cref="ToDbText"/>.</summary>
    public static double FromPeak(float peak)
        => peak <= 0f ? 0.0 : Math.Clamp((20.0 * Math.Log10(peak) - SilenceFloorDb) / 0.6, 0.0, 100.0);
}
