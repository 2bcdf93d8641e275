/*
 * Uses reflection to collect the values of every public property of the target whose type is an
 * IValidator, including null values.
 */
using System.Linq;
using System.Collections.Generic;

namespace IVAApp.Validation
{
    public static class ValidatorExtensions
    {
        public static IEnumerable<IValidator> GetValidators(this object target)
        {
             return target.GetType().GetProperties().Where(pinfo => typeof(IValidator).IsAssignableFrom(pinfo.PropertyType)).Select(pinfo => (IValidator)pinfo.GetValue(target)).ToList();
        }
    }
}
