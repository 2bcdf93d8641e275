namespace Mirotix.Shared
{
    /// <summary>
    /// The kind of test a report item records; names are persisted in report files.
    /// </summary>
    public enum TestType
    {
        CableLoss,
        DTF,
        PIM,
        RL,
        RTF,
        Rx,
        SweptPIM,
        Tx
    }
}
