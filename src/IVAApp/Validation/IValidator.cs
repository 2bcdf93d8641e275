/*
 * Defines a validator that records error codes, formats messages, reports each run through
 * Validated and runs linked validators again.
 */
using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;

namespace IVAApp.Validation
{
    public interface IValidator
    {
        event EventHandler Validated;

        IEnumerable<string> ErrorMessages { get; }
        bool IsValid { get; }
        ICollection<IValidator> DependentValidators { get; }
        ISet<object> Errors { get; }
        void Validate();
    }
}
