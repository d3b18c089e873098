namespace StarLink;

/// <summary>
/// How long a freshly launched group takes to pass one point of its orbit, in minutes, by band.
/// </summary>
public enum TrainShape
{
    /// <summary>The group spans less than 3 minutes of orbit.</summary>
    Tight,

    /// <summary>At least 3 minutes but less than 10.</summary>
    Line,

    /// <summary>At least 10 minutes but no more than 20.</summary>
    Spreading,

    /// <summary>More than 20 minutes.</summary>
    Scattered
}

public static class TrainShapeMath
{
    public static double StringMinutes(
        IReadOnlyList<double> argumentOfLatitudeDeg,
        double meanMotionRevPerDay)
    {
        // With one satellite or none, or no valid mean motion, there is no spread and zero is
        // returned.
        if (argumentOfLatitudeDeg.Count <= 1 || meanMotionRevPerDay <= 0)
        {
            return 0;
        }

        // After sorting, the widest empty gap, including the wrap from the last angle back to the
        // first, marks where the group is not.
        double[] angles = argumentOfLatitudeDeg.Select(Angle.Wrap360).Order().ToArray();
        double largestGap = 0;
        for (int i = 0; i < angles.Length; i++)
        {
            double next = i + 1 < angles.Length ? angles[i + 1] : angles[0] + 360.0;
            largestGap = Math.Max(largestGap, next - angles[i]);
        }

        // The group occupies the rest of the circle, converted to minutes; e.g. 10 degrees at 15
        // rev/day is 10/360 × 96 = 2.67 min.
        double occupiedArc = 360.0 - largestGap;
        double minutesPerRevolution = 1440.0 / meanMotionRevPerDay;
        return occupiedArc / 360.0 * minutesPerRevolution;
    }

    public static TrainShape Classify(double stringMinutes) => stringMinutes switch
    {
        < 3.0 => TrainShape.Tight,
        < 10.0 => TrainShape.Line,
        <= 20.0 => TrainShape.Spreading,
        _ => TrainShape.Scattered
    };
}
