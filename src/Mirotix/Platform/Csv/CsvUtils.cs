using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Mirotix.Platform.Csv
{
    /// <summary>
    /// Writes and reads groups of properties and tables as CSV text:
    /// <code>
    /// [Group]              a group starts with its name in brackets ("[]" when it has none)
    /// Name,Value           a property
    /// {Table}              a table starts with its name in braces,
    /// Column1,Column2      then the column names,
    /// a,b                  then one line per row,
    ///                      and ends at a blank line.
    /// </code>
    /// Fields follow RFC 4180: a field holding a comma, quote or line break, or starting with
    /// '[' or '{', is quoted with inner quotes doubled, so only section lines start with a bracket.
    /// </summary>
    public static class CsvUtils
    {
        private const string NEWLINE = "\r\n";

        public static string Serialize(List<CsvGroup> groups)
        {
            StringBuilder text = new StringBuilder();
            bool lastLineBlank = true;
            foreach (CsvGroup group in groups)
            {
                if (!lastLineBlank)
                    text.Append(NEWLINE);
                text.Append('[').Append(group.Name).Append(']').Append(NEWLINE);
                lastLineBlank = false;
                foreach (CsvItem item in group.Items)
                {
                    if (item is CsvProperty)
                    {
                        WriteRecord(text, new[] { item.Name, ((CsvProperty)item).Value });
                        lastLineBlank = false;
                    }
                    else if (item is CsvTable)
                    {
                        CsvTable table = (CsvTable)item;
                        text.Append('{').Append(table.Name).Append('}').Append(NEWLINE);
                        WriteRecord(text, table.Columns);
                        foreach (string[] row in table.Data)
                            WriteRecord(text, row);
                        // The blank line closes the table, so a property may follow it.
                        text.Append(NEWLINE);
                        lastLineBlank = true;
                    }
                    else
                    {
                        throw new ArgumentException("Cannot serialize CSV item of type '" + item.GetType() + "'");
                    }
                }
            }
            return text.ToString();
        }

        public static List<CsvGroup> Deserialize(string csv)
        {
            List<CsvGroup> groups = new List<CsvGroup>();
            CsvGroup group = null;
            CsvTable table = null;
            bool readColumns = false;
            int index = 0;
            while (index < csv.Length)
            {
                char first = csv[index];
                if (first == '[' || first == '{')
                {
                    string line = ReadLine(csv, ref index);
                    char last = first == '[' ? ']' : '}';
                    if (line.Length < 2 || line[line.Length - 1] != last)
                        throw new FormatException("Malformed section line '" + line + "'");
                    string name = line.Substring(1, line.Length - 2);
                    if (first == '[')
                    {
                        group = new CsvGroup() { Name = name.Length == 0 ? null : name };
                        groups.Add(group);
                        table = null;
                    }
                    else
                    {
                        if (group == null)
                            throw new FormatException("Table '" + name + "' outside any group");
                        table = new CsvTable() { Name = name };
                        group.Items.Add(table);
                        readColumns = true;
                    }
                    continue;
                }

                List<string> fields = ReadRecord(csv, ref index);
                if (fields == null)
                {
                    // A blank line ends a table; elsewhere it only separates.
                    table = null;
                }
                else if (group == null)
                {
                    throw new FormatException("Data outside any group");
                }
                else if (table != null && readColumns)
                {
                    table.Columns.AddRange(fields);
                    readColumns = false;
                }
                else if (table != null)
                {
                    table.Data.Add(fields.ToArray());
                }
                else if (fields.Count <= 2)
                {
                    group.Items.Add(new CsvProperty() { Name = fields[0], Value = fields.Count > 1 ? fields[1] : "" });
                }
                else
                {
                    throw new FormatException("Property '" + fields[0] + "' has more than one value");
                }
            }
            return groups;
        }

        private static void WriteRecord(StringBuilder text, IList<string> fields)
        {
            // A lone empty field is quoted, so the line is not read back as the blank line
            // closing a table.
            if (fields.Count == 1 && string.IsNullOrEmpty(fields[0]))
                text.Append("\"\"");
            else
                text.Append(string.Join(",", fields.Select(Escape)));
            text.Append(NEWLINE);
        }

        private static string Escape(string field)
        {
            if (string.IsNullOrEmpty(field))
                return "";
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 && field[0] != '[' && field[0] != '{')
                return field;
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Reads a line up to its line break, which is consumed but not returned.
        /// </summary>
        private static string ReadLine(string csv, ref int index)
        {
            int start = index;
            while (index < csv.Length && csv[index] != '\r' && csv[index] != '\n')
                index++;
            string line = csv.Substring(start, index - start);
            SkipLineBreak(csv, ref index);
            return line;
        }

        /// <summary>
        /// Reads the fields of one record, quoted fields possibly spanning lines. Returns null for
        /// a blank line.
        /// </summary>
        private static List<string> ReadRecord(string csv, ref int index)
        {
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            bool blank = true;
            while (index < csv.Length)
            {
                char c = csv[index];
                if (quoted)
                {
                    if (c == '"' && index + 1 < csv.Length && csv[index + 1] == '"')
                    {
                        field.Append('"');
                        index += 2;
                        continue;
                    }
                    if (c == '"')
                        quoted = false;
                    else
                        field.Append(c);
                }
                else if (c == '\r' || c == '\n')
                {
                    SkipLineBreak(csv, ref index);
                    break;
                }
                else if (c == '"' && field.Length == 0)
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(c);
                }
                blank = false;
                index++;
            }
            if (quoted)
                throw new FormatException("Unterminated quoted field");
            if (blank)
                return null;
            fields.Add(field.ToString());
            return fields;
        }

        private static void SkipLineBreak(string csv, ref int index)
        {
            if (index < csv.Length && csv[index] == '\r')
                index++;
            if (index < csv.Length && csv[index] == '\n')
                index++;
        }
    }
}
