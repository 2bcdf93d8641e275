/*
 * Supplies company, title and version strings read from an assembly's attributes, defaulting to
 * the entry assembly. Company, Title and Version are read once and cached in static fields, so
 * setting Assembly after any of them has been read leaves the cached text unchanged;
 * InformationalVersion is read fresh on every call and is null when the attribute is absent.
 */
using System;
using System.Reflection;

namespace Mirotix.Platform
{
    public class SoftwareInfo
    {
        private static Assembly m_assembly;
        private static string m_company;
        private static string m_title;
        private static string m_version;

        public static Assembly Assembly
        {
            get
            {
                // If GetEntryAssembly returns null, as it can under an unmanaged host, nothing is
                // cached and the lookup repeats on the next read.
                var result = m_assembly ?? Assembly.GetEntryAssembly();
                m_assembly = result;
                return result;
            }
            set { m_assembly = value; }
        }

        public static string Company
        {
            get
            {
                if (m_company == null)
                {
                    try
                    {
                        // A missing attribute makes GetCustomAttribute return null and the
                        // property access throw, which the catch turns into an empty string.
                        m_company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly, typeof(AssemblyCompanyAttribute))).Company;
                    }
                    catch (Exception)
                    {
                        m_company = "";
                    }
                }

                return m_company;
            }
        }

        public static string Title
        {
            get
            {
                if (m_title == null)
                {
                    try
                    {
                        m_title = ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly, typeof(AssemblyTitleAttribute))).Title;
                    }
                    catch (Exception)
                    {
                        m_title = "";
                    }
                }

                return m_title;
            }
        }

        public static string Version
        {
            get
            {
                if (m_version == null)
                {
                    try
                    {
                        var version = Assembly.GetName().Version;
                        m_version = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
                        if (version.Minor % 2 != 0 || version.Revision != 0)
                            m_version += " Beta";
                    }
                    catch (Exception)
                    {
                        m_version = "";
                    }
                }

                return m_version;
            }
        }

        public static string InformationalVersion
        {
            get
            {
                var attributes = Attribute.GetCustomAttributes(Assembly, typeof(AssemblyInformationalVersionAttribute));
                return attributes.Length > 0 ? ((AssemblyInformationalVersionAttribute)attributes[0]).InformationalVersion : null;
            }
        }

        public static string GetText()
        {
            // Empty parts still leave their separating spaces.
            return $"{Company} {Title} {Version}";
        }
    }
}
