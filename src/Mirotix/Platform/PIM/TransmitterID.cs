namespace Mirotix.Platform.PIM
{
    /// <summary>
    /// The two transmitters; Tx1 gives F1 and Tx2 gives F2 (see Product.C1 and C2).
    /// </summary>
    public enum TransmitterID
    {
        Tx1 = 0,
        Tx2 = 1
    }
}
