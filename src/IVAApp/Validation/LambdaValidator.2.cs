/*
 * Validates by running a supplied rule that reports each error through a callback, collects the
 * errors into a set and exposes them as bindable properties. Validate also runs each dependent
 * validator's rule and gives that validator only the errors this one did not report, then stores
 * its own errors and raises Validated.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IVAApp.Validation
{
    public class LambdaValidator : ObservableObject, IValidator
    {
        public LambdaValidator(Action<Action<object>> validationRule)
        {
            ValidationRule = validationRule;
            // By default each error is shown by its ToString.
            ErrorMessageFormatter = (errors) => errors.Select(e => e.ToString()).ToList();
        }

        public Action<Action<object>> ValidationRule { get; protected set; }

        public Func<IEnumerable<object>, IEnumerable<string>> ErrorMessageFormatter { get; set; }

        private ObservableCollection<IValidator> m_dependentValidators = new ObservableCollection<IValidator>();

        public ICollection<IValidator> DependentValidators
        {
            get { return m_dependentValidators; }
        }

        private IEnumerable<object> m_errors = new HashSet<object>();

        public IEnumerable<object> Errors
        {
            get { return m_errors; }
            set
            {
                // Compares references, so assigning a new set raises the change notifications even
                // when its contents are equal.
                if (value != m_errors)
                {
                    m_errors = value;
                    // IsValid and ErrorMessages are derived from Errors, so they are notified
                    // together.
                    RaisePropertyChanged(() => Errors);
                    RaisePropertyChanged(() => IsValid);
                    RaisePropertyChanged(() => ErrorMessages);                
                }
            }
        }

        public IEnumerable<string> ErrorMessages
        {
            get { return ErrorMessageFormatter(this.Errors); }
        }

        public bool IsValid
        {
            get { return this.m_errors.Count() == 0; }
        }

        public IEnumerable<object> Validate()
        {
            HashSet<Object> errorSet = new HashSet<object>();
            // If the rule reports the same error twice, the set keeps it once.
            ValidationRule((error) => errorSet.Add(error));

            HashSet<Object> dependentErrorSet = new HashSet<object>();
            foreach (var dependentValidator in this.DependentValidators)
            {
                dependentValidator.ValidationRule((e) => dependentErrorSet.Add(e));
                // For example, if this rule reports A and a dependent reports A and B, the
                // dependent gets only B.
                dependentValidator.Errors = new HashSet<Object>(dependentErrorSet.Where(e => !errorSet.Contains(e)));
                // The set is reused for the next dependent, so it is emptied here.
                dependentErrorSet.Clear();
            }

            this.Errors = errorSet;

            this.FireValidated();

            // Returns a copy, so callers cannot alter the set held in Errors.
            return new HashSet<object>(errorSet);
        }

        public event EventHandler Validated;

        private void FireValidated()
        {
            if (Validated != null)
            {
                Validated(this, EventArgs.Empty);
            }
        }
    }
}
