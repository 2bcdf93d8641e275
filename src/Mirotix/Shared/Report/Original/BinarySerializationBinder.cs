/*
 * Controls which types a BinaryFormatter may create when reading old report files. BindToType
 * renames the old report class to BinaryIQAReportModel, resolves the name, and throws
 * SerializationException for anything IsAllowedType rejects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Mirotix.Shared.Report.Original
{
    public class BinarySerializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // The check uses Contains, so it also matches the old name inside generic type names
            // such as a List of it. The second Replace then points the assembly names left in such
            // names at this assembly. The assemblyName argument is not used.
            if (typeName.Contains("Mirotix.iQAGUI.Controls.ReportControl+ReportData"))
            {
                typeName = typeName.Replace("Mirotix.iQAGUI.Controls.ReportControl+ReportData", "Mirotix.Shared.Report.Original.BinaryIQAReportModel");
                typeName = typeName.Replace("iQAGUI", typeof(BinaryIQAReportModel).Assembly.GetName().Name);
            }

            Type newType = Type.GetType(typeName);

            if (null == newType || !IsAllowedType(newType))
            {
                throw new SerializationException("Unexpected type in report file: " + typeName);
            }

            return newType;
        }

        /// <summary>
        /// Arrays are judged by their element type, and the only generic allowed is List&lt;T&gt;
        /// with allowed arguments, so List&lt;OptionAndResult&gt; passes while a Dictionary fails.
        /// </summary>
        private static bool IsAllowedType(Type type)
        {
            if (type.IsArray)
            {
                return IsAllowedType(type.GetElementType());
            }

            if (type.IsGenericType)
            {
                return type.GetGenericTypeDefinition() == typeof(List<>) && type.GetGenericArguments().All(IsAllowedType);
            }

            return type.Assembly == typeof(BinaryIQAReportModel).Assembly ||
                   type.IsPrimitive ||
                   type == typeof(string) ||
                   type == typeof(decimal) ||
                   type == typeof(DateTime);
        }
    }
}
