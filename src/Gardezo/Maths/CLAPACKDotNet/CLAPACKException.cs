/*
 * Declares an exception type with the usual four constructors, each passing straight to Exception
 * and adding no state.
 */
using System;
using System.Runtime.Serialization;

namespace Gardezo.Maths.CLAPACKDotNet
{
    public class CLAPACKException : Exception
    {
        public CLAPACKException() { }

        public CLAPACKException(string str) : base(str) { }

        public CLAPACKException(string str, Exception inner) : base(str, inner) { }

        /// <summary>
        /// Used by serialization to rebuild the exception from stored data.
        /// </summary>
        protected CLAPACKException(SerializationInfo si, StreamingContext sc) : base(si, sc) { }
    }
}
