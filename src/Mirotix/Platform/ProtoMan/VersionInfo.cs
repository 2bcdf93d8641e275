/*
 * Parses a version string of four fields separated by semicolons, checks it against another, and
 * formats it back in the same form.
 */
using System;

namespace Mirotix.Platform.ProtoMan
{
    public class VersionInfo
    {
        public VersionInfo(string verinfo)
        {
            // Example: "2;Proto;5;1.0.3". Fewer than four fields throws IndexOutOfRangeException,
            // a non-numeric version field throws FormatException, and extra fields are ignored.
            string[] tokens = verinfo.Split(';');
            CoreVersion = Convert.ToInt32(tokens[0]);
            ProtocolName = tokens[1];
            ProtocolVersion = Convert.ToInt32(tokens[2]);
            SoftwareVersion = tokens[3];
        }

        public int CoreVersion
        {
            get;
            private set;
        }

        public string ProtocolName
        {
            get;
            private set;
        }

        public int ProtocolVersion
        {
            get;
            private set;
        }

        public string SoftwareVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// SoftwareVersion plays no part in compatibility, and protocol names must match exactly,
        /// including case.
        /// </summary>
        public bool IsCompatibleWith(VersionInfo versionInfo)
        {
            return (versionInfo != null &&
                    CoreVersion == versionInfo.CoreVersion &&
                    ProtocolName.Equals(versionInfo.ProtocolName) &&
                    ProtocolVersion == versionInfo.ProtocolVersion);
        }

        public override string ToString()
        {
            return string.Format("{0};{1};{2};{3}", CoreVersion, ProtocolName, ProtocolVersion, SoftwareVersion);
        }
    }
}
