namespace Mirotix.Platform
{
    /// <summary>
    /// How two traces' x ranges agree for point-by-point math.
    /// </summary>
    public enum BinarySourceCompatibility
    {
        Full,
        SameRange,
        PartialRange,
        Nill
    }
}
