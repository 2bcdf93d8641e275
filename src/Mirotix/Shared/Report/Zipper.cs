/*
 * Packs a directory tree into a zip archive and unpacks an archive into a directory using
 * SharpZipLib streams. CreateZip stores every file under the source tree with no compression,
 * naming each entry by its path relative to the source directory. ExtractZip recreates each
 * entry's folders and file contents, resolving every path through GetEntryPath, which rejects
 * names that land outside the target directory.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace Mirotix.Shared.Report
{
    public static class Zipper
    {
        public static void CreateZip(string targetFile, string sourceDirectory)
        {
            using (var fsOut = new FileStream(targetFile, FileMode.Create))
            {
                using (var zipStream = new ZipOutputStream(fsOut))
                {
                    zipStream.SetLevel(0); //0-9, 9 being the highest level of compression

                    foreach (string filename in Directory.EnumerateFiles(sourceDirectory, "*.*", SearchOption.AllDirectories))
                    {
                        // The entry name is the path after the source prefix, so with source
                        // "C:\data" the file "C:\data\a\b.txt" becomes "\a\b.txt"; GetEntryPath
                        // trims such leading separators on extraction.
                        ZipEntry entry = new ZipEntry(filename.Substring(sourceDirectory.Length));
                        entry.DateTime = File.GetLastWriteTime(filename);

                        zipStream.PutNextEntry(entry);

                        // Zip the file in buffered chunks
                        // the "using" will close the stream even if an exception occurs
                        var buffer = new byte[4096];
                        using (FileStream fs = File.OpenRead(filename))
                        {
                            int sourceBytes;
                            do
                            {
                                // The final read returns 0, which writes nothing and ends the
                                // loop.
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                zipStream.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                }
            }
        }

        public static void ExtractZip(string sourceFile, string targetDirectory)
        {
            using (var zipIn = new ZipInputStream(File.OpenRead(sourceFile)))
            {
                ZipEntry entry;
                while ((entry = zipIn.GetNextEntry()) != null)
                {
                    var directoryName = Path.GetDirectoryName(entry.Name);
                    if (!string.IsNullOrEmpty(directoryName))
                    {
                        Directory.CreateDirectory(GetEntryPath(targetDirectory, directoryName));
                    }

                    var fileName = Path.GetFileName(entry.Name);
                    // Entries whose name ends in a separator are folder entries with no file name;
                    // only their folder is created.
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        using (FileStream streamWriter = File.Create(GetEntryPath(targetDirectory, entry.Name)))
                        {
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while ((size = zipIn.Read(data, 0, data.Length)) > 0)
                            {
                                streamWriter.Write(data, 0, size);
                            }
                        }
                    }
                }
            }
        }

        private static string GetEntryPath(string targetDirectory, string entryName)
        {
            // An empty target means the current directory. The trailing separator makes the prefix
            // check below match whole folder names, so base "C:\out\" does not accept
            // "C:\outside\x".
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? Directory.GetCurrentDirectory() : targetDirectory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            // Leading separators are trimmed so Path.Combine does not treat the entry as rooted
            // and discard the base; names such as "../x" are resolved here and then fail the
            // check.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, entryName.TrimStart('/', '\\')));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Zip entry '" + entryName + "' lies outside the target directory.");
            }

            return fullPath;
        }
    }
}
