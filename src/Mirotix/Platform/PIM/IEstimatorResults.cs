namespace Mirotix.Platform.PIM
{
    /// <summary>
    /// Marks the results of a fault-location estimator (the Periodogram, Prony and
    /// ModifiedCovariance results of Gardezo.Maths.SpectralAnalysis).
    /// </summary>
    public interface IEstimatorResults
    {
    }

    /// <summary>
    /// Which estimator produced an IEstimatorResults, as keyed in DTPSweepEventArgs.Results.
    /// </summary>
    public enum EstimatorResultsType
    {
        Periodogram = 0,
        Prony = 1,
        ModifiedCovariance = 2
    }
}
