/*
 * Splits a connection string of key=value pairs, separated by semicolons, into a dictionary and
 * then answers typed lookups. Each getter returns the default for a missing optional key. A
 * missing required key, or a value that will not convert, throws ArgumentException with
 * connectionString as the parameter name.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Mirotix.Platform.ProtoMan
{
    public class ConnectionParameters
    {
        private Dictionary<string, string> m_dictionary;

        public ConnectionParameters(string connectionString)
        {
            m_dictionary = new Dictionary<string, string>();
            // Example: "Stream=simulated;Host=a" yields Stream mapped to simulated and Host to a;
            // a null connection string throws NullReferenceException here.
            string[] preamble = connectionString.Split(new char[] { ';' });
            foreach (string word in preamble)
            {
                string[] sentence = word.Split(new char[] { '=' });
                // A piece without exactly one '=' is dropped, which covers an empty piece after a
                // trailing ';' and a value that contains '='. A repeated key keeps its last value,
                // keys match case-sensitively, and nothing is trimmed.
                if (2 == sentence.Length)
                {
                    m_dictionary[sentence[0]] = sentence[1];
                }
            }
        }

        /// <summary>
        /// defaultValue is returned only when isOptional is true; otherwise it is ignored.
        /// </summary>
        public string GetString(string key, bool isOptional, string defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional) { return defaultValue; }
                throw new ArgumentException(string.Format("Missing connection parameter: name='{0}', type=String", key), "connectionString");
            }
            else
            {
                return m_dictionary[key];
            }
        }

        /// <summary>
        /// A required string: a missing key throws ArgumentException.
        /// </summary>
        public string GetString(string key)
        {
            return GetString(key, false, null);
        }

        public Int32 GetInt32(string key, bool isOptional, Int32 defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional) { return defaultValue; }
                throw new ArgumentException(string.Format("Missing connection parameter: name='{0}', type=Int32", key), "connectionString");
            }
            else
            {
                Int32 result = 0;
                try
                {
                    string value = m_dictionary[key];
                    // A 0x prefix reads the rest as hexadecimal, for example 0x1F gives 31, and
                    // anything else is read as decimal; base 16 accepts up to FFFFFFFF, and values
                    // above 7FFFFFFF come back negative.
                    if (value.StartsWith("0x")) { result = Convert.ToInt32(value.Substring(2), 16); }
                    else { result = Convert.ToInt32(value); }
                }
                catch (Exception e)
                {
                    // Any conversion failure is wrapped, with the original kept as the inner
                    // exception.
                    throw new ArgumentException(String.Format("Malformed connection parameter: name='{0}', type=Int32, value='{1}'", key, m_dictionary[key]), "connectionString", e);
                }
                return result;
            }
        }

        public bool GetBoolean(string key, bool isOptional, bool defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional) { return defaultValue; }
                throw new ArgumentException(string.Format("Missing connection parameter: name='{0}', type=Boolean", key), "connectionString");
            }
            else
            {
                // Convert.ToBoolean accepts only true or false, ignoring case and surrounding
                // whitespace, so 1 or yes count as malformed.
                try { return Convert.ToBoolean(m_dictionary[key]); }
                catch (Exception e)
                {
                    throw new ArgumentException(String.Format("Malformed connection parameter: name='{0}', type=Boolean, value='{1}'", key, m_dictionary[key]), "connectionString", e);
                }
            }
        }

        /// <summary>
        /// A literal IPv4 or IPv6 address is used directly; anything else goes through a blocking
        /// DNS lookup, which takes the first address returned, of either family.
        /// </summary>
        public IPAddress GetIPAddress(string key, bool isOptional, IPAddress defaultValue)
        {
            if (!m_dictionary.ContainsKey(key))
            {
                if (isOptional) { return defaultValue; }
                throw new ArgumentException(string.Format("Missing connection parameter: name='{0}', type=HostNameOrAddress", key), "connectionString");
            }
            else
            {
                string value = m_dictionary[key];
                IPAddress address;
                if (!IPAddress.TryParse(value, out address))
                {
                    try
                    {
                        IPAddress[] addresses = Dns.GetHostAddresses(value);
                        if (0 == addresses.Length)
                        {
                            // This throw is caught just below and wrapped again with the same
                            // message, so callers see it as the inner exception.
                            throw new ArgumentException(String.Format("Unable to resolve host parameter: name='{0}', type=HostNameOrAddress, value='{1}'", key, m_dictionary[key]), "connectionString");
                        }
                        address = addresses[0];
                    }
                    catch (Exception e)
                    {
                        throw new ArgumentException(string.Format("Unable to resolve host parameter: name='{0}', type=HostNameOrAddress, value='{1}'", key, m_dictionary[key]), "connectionString", e);
                    }
                }
                return address;
            }
        }
    }
}
