/*
 * Runs a supplied check that reports error codes through a callback. It then stores the codes, the
 * validity and the formatted messages, raises Validated and validates each dependent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IVAApp.Validation
{
    public class LambdaValidator : IValidator
    {
        public LambdaValidator(Action<Action<Object>> action)
        {
            this.action = action;
        }

        public event EventHandler Validated;
        public IEnumerable<string> ErrorMessages { get; private set; }
        public bool IsValid { get; private set; }
        public ICollection<IValidator> DependentValidators { get; private set; }
            = new List<IValidator>();
        public ISet<object> Errors { get; private set; }
            = new HashSet<object>();
        

        /// <summary>
        /// When no formatter is set, the messages are the codes' ToString text.
        /// </summary>
        private Func<IEnumerable<Object>, IEnumerable<String>> m_errorMessageFormatter;

        public Func<IEnumerable<Object>, IEnumerable<String>> ErrorMessageFormatter
        {
            get
            {
                if (m_errorMessageFormatter == null)
                {
                    m_errorMessageFormatter = (errors) => errors.Select(e => e.ToString());
                }
                return m_errorMessageFormatter;
            }
            set
            {
                m_errorMessageFormatter = value;
            }
        }

        /// <summary>
        /// Errors is a set, so a code emitted twice is kept once. Validated fires before the
        /// dependents run, so handlers see this validator's new state first.
        /// </summary>
        public void Validate()
        {
            Errors.Clear();

            action(error =>
            {
                Errors.Add(error);
            });

            IsValid = Errors.Count == 0;

            ErrorMessages = ErrorMessageFormatter(Errors);

            Validated?.Invoke(this, EventArgs.Empty);

            foreach (IValidator validator in DependentValidators)
            {
                validator.Validate();
            }
        }

        private Action<Action<Object>> action;
    }
}
