namespace Melnolio.Common.Primitives.Entity;

public readonly record struct Point(double X, double Y);

/// <summary>
/// A polygon given by its vertices, in order.
/// </summary>
public class Polygon(Point[] points)
{
    public Point[] Points { get; } = points;
}
