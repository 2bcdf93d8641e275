/*
 * An exception type for spectral analysis errors, deriving from Exception and offering its
 * standard constructors.
 */
#region Using Directives

using System;
using System.Runtime.Serialization;

#endregion

namespace Gardezo.Maths.SpectralAnalysis
{
    public class SpectralAnalysisException : Exception
    {
        public SpectralAnalysisException()
        {
        }

        public SpectralAnalysisException(String str)
            : base(str)
        {
        }

        public SpectralAnalysisException(String str, Exception inner)
            : base(str, inner)
        {
        }

        /// <summary>
        /// The serialization formatter calls this to rebuild an instance from stored data, so
        /// derived types should chain to it.
        /// </summary>
        protected SpectralAnalysisException(SerializationInfo si, StreamingContext sc)
            : base(si, sc)
        {
        }
    }
}
