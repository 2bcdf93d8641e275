namespace Mirotix.Platform.PIM
{
    /// <summary>
    /// Kind of product: a mix of both transmitters, or a harmonic of F1 or of F2 alone.
    /// </summary>
    public enum ProductType
    {
        Intermod3rd = 0,
        F1H = 1,
        F2H = 2
    }

    /// <summary>
    /// Side of the carriers a product falls on; the "L" and "H" of the product names.
    /// </summary>
    public enum ProductSide
    {
        Low = 0,
        High = 1
    }
}
