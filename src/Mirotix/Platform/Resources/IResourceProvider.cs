using System.Collections.Generic;
using System.IO;

namespace Mirotix.Platform.Resources
{
    /// <summary>
    /// Read access to a tree of files, on disk or embedded in an assembly. Paths are relative to
    /// the provider's root and use the platform directory separator.
    /// </summary>
    public interface IResourceProvider
    {
        bool DirectoryExists(string directory);

        bool FileExists(string file);

        /// <summary>
        /// The files directly in directory, as paths relative to the root.
        /// </summary>
        IEnumerable<string> GetFiles(string directory);

        /// <summary>
        /// The folders directly in directory, as paths relative to the root.
        /// </summary>
        IEnumerable<string> GetDirectories(string directory);

        System.IO.Stream GetStream(string file, FileMode mode, FileAccess access);
    }
}
