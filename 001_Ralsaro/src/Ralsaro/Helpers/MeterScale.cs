namespace Ralsaro.Helpers;

using System;

public static class MeterScale
{
    const double SilenceFloorDb = -60.0;

    public static string ToDbText(double level)
    {
        if (level < 0.5)
            return "--";

        var db = (int)Math.Round(level * 0.6 + SilenceFloorDb);
        return $"{db}";
    }
}
