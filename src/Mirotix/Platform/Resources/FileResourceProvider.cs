/*
 * Answers resource lookups from the file system by joining each relative path onto a root
 * directory. Listings come back relative to the root, so the returned names can be passed back
 * into the other methods.
 */
using System.Collections.Generic;
using System.IO;

namespace Mirotix.Platform.Resources
{
    public class FileResourceProvider : IResourceProvider
    {
        string m_root;

        public FileResourceProvider(string root)
        {
            m_root = root;
        }

        public bool DirectoryExists(string directory)
        {
            return Directory.Exists(Path.Combine(m_root, directory));
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(m_root, file));
        }

        /// <summary>
        /// Lists only files directly inside the directory, not those in subdirectories.
        /// </summary>
        public IEnumerable<string> GetFiles(string directory)
        {
            List<string> files = new List<string>();
            string[] paths = System.IO.Directory.GetFiles(Path.Combine(m_root, directory));
            foreach (string path in paths)
            {
                // Cuts the root and one separator, e.g. root C:\data turns C:\data\cal\a.xml into
                // cal\a.xml; a root that already ends in a separator, or an empty root, has
                // nothing more cut.
                files.Add(RelativePath(path));
            }
            return files;
        }

        public IEnumerable<string> GetDirectories(string directory)
        {
            List<string> directories = new List<string>();
            string[] paths = System.IO.Directory.GetDirectories(Path.Combine(m_root, directory));
            foreach (string path in paths)
            {
                directories.Add(RelativePath(path));
            }
            return directories;
        }

        private string RelativePath(string path)
        {
            int start = m_root.Length;
            if (start > 0)
            {
                char last = m_root[start - 1];
                // A root ending in a volume separator, such as C:, has no separator after it in
                // the joined path, so nothing extra is cut.
                if (last != Path.DirectorySeparatorChar && last != Path.AltDirectorySeparatorChar && last != Path.VolumeSeparatorChar)
                    start++;
            }
            return path.Substring(start);
        }

        public Stream GetStream(string file, FileMode mode, FileAccess access)
        {
            // The caller owns the returned stream and must dispose of it.
            return new FileStream(Path.Combine(m_root, file), mode, access);
        }
    }
}
