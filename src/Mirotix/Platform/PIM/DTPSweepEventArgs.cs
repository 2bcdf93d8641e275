/*
 * Carries the number of a sweep with either its results for each estimator result type or the
 * exception that ended it; each constructor sets one of the two. Reading Results when an exception
 * is stored throws that exception, so checking Exception first avoids the throw.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Mirotix.Platform.PIM
{
    public class DTPSweepEventArgs : EventArgs, IMessage
    {
        private ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults> m_results;

        public DTPSweepEventArgs(int sweepNumber, Dictionary<EstimatorResultsType, IEstimatorResults> results)
        {
            SweepNumber = sweepNumber;
            // ReadOnlyDictionary wraps the caller's dictionary without copying it, so later
            // changes to that dictionary show through Results; null throws ArgumentNullException.
            m_results = new ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults>(results);
        }

        public DTPSweepEventArgs(int sweepNumber, Exception exception)
        {
            SweepNumber = sweepNumber;
            Exception = exception;
        }

        public int SweepNumber{ get; private set; }

        public ReadOnlyDictionary<EstimatorResultsType, IEstimatorResults> Results
        {
            get
            {
                // Rethrowing the stored exception object this way replaces its stack trace with
                // this getter's.
                if (Exception != null) { throw Exception; }
                return m_results;
            }
        }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }
}
