namespace Melnolio.Common.Primitives.Ranges;

/// <summary>
/// A range with both bounds set.
/// </summary>
public class Range<T> where T : struct
{
    public T Begin { get; set; }

    public T End { get; set; }
}

/// <summary>
/// A range whose bounds may each be missing.
/// </summary>
public class NullableRange<T> where T : struct
{
    public T? Begin { get; set; }

    public T? End { get; set; }
}
