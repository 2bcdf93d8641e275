using System;
using System.Reflection;

namespace Mirotix.Platform.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// A new object of the same type, made with its parameterless constructor, holding the
        /// values of the public read/write properties and public fields; referenced objects are
        /// shared, not copied. State behind non-public setters (such as an owner) is not carried
        /// over, so the copy is free of the original's attachments.
        /// </summary>
        public static object ShallowClone(this object obj)
        {
            if (obj == null)
            {
                return null;
            }

            var type = obj.GetType();
            var clone = Activator.CreateInstance(type);
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (property.CanRead && property.GetSetMethod() != null && property.GetIndexParameters().Length == 0)
                {
                    property.SetValue(clone, property.GetValue(obj));
                }
            }
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!field.IsInitOnly)
                {
                    field.SetValue(clone, field.GetValue(obj));
                }
            }
            return clone;
        }
    }
}
