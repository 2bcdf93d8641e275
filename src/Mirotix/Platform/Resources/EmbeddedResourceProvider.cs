/*
 * Exposes one assembly's embedded resources under a root name as read-only file paths. The
 * constructor maps each matching manifest name to a path once, and the queries search that cached
 * list. GetStream maps a path back to a manifest name to open it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Mirotix.Platform.Resources
{
  public class EmbeddedResourceProvider : Resources.IResourceProvider
  {
    Assembly m_assembly;
    string m_root;
    List<string> m_files;

    public EmbeddedResourceProvider(Assembly assembly, string root)
    {
      m_assembly = assembly;
      m_root = root;

      m_files = new List<string>();
      foreach (var r in m_assembly.GetManifestResourceNames())
      {
        if (r.StartsWith(m_root))
        {
          //Find last '.'
          var i = r.LastIndexOf('.');
          // A dot must follow the root, so root + ".png" puts i at the root length and is skipped.
          if (i > m_root.Length)
          {
            //Change '.' characters to '\' characters but do not touch the file
            //name extension.  So file name "images.foo.bar.png" would have it's
            //file path set to "images\foo\bar.png"
            var f = r.Substring(m_root.Length + 1, i - (m_root.Length + 1)).Replace('.', Path.DirectorySeparatorChar) + r.Substring(i);
            m_files.Add(f);
          }
        }
      }
    }

    string AppendDirectorySeparatorChar(string directory)
    {
      if (directory.Length <= 0 ||
          directory[directory.Length - 1] == Path.DirectorySeparatorChar)
      {
        return directory;
      }
      return directory + Path.DirectorySeparatorChar;
    }
    /// <summary>
    /// Swaps '-' for '_' only before the last separator, so "my-dir\a-b.png" becomes
    /// "my_dir\a-b.png". A name with no separator, or with one only at index 0, is unchanged.
    /// </summary>
    string VerifyResourceName(string name)
    {
      var i = name.LastIndexOf(Path.DirectorySeparatorChar);
      if (i > 0)
        name = name.Substring(0, i).Replace('-', '_') + name.Substring(i);
      return name;
    }

    #region IResourceProvider implementation

    public bool DirectoryExists(string directory)
    {
      // The separator is added first so that "img" does not match "images\...", and so that
      // VerifyResourceName treats the whole name as the folder part. An empty directory stays
      // empty and matches any file.
      directory = VerifyResourceName(AppendDirectorySeparatorChar(directory));
      foreach (string file in m_files)
      {
        if (file.StartsWith(directory))
        {
          return true;
        }
      }
      return false;
    }

    public bool FileExists(string file)
    {
      return m_files.Contains(VerifyResourceName(file));
    }

    public System.Collections.Generic.IEnumerable<string> GetFiles(string directory)
    {
      directory = VerifyResourceName(AppendDirectorySeparatorChar(directory));
      // Keeps files whose last separator is the directory's trailing one. For "" that index is -1,
      // which selects root-level files.
      return m_files.FindAll(s => s.LastIndexOf(Path.DirectorySeparatorChar) == directory.Length - 1 && s.StartsWith(directory));
    }

    public System.Collections.Generic.IEnumerable<string> GetDirectories(string directory)
    {
      directory = VerifyResourceName(AppendDirectorySeparatorChar(directory));
      var list = new List<string>();
      foreach (string file in m_files)
      {
        if (file.StartsWith(directory))
        {
          // For "images\" and "images\foo\bar.png" this yields "images\foo", which is listed once
          // however many files share it.
          int index = file.IndexOf(Path.DirectorySeparatorChar, directory.Length);
          if (index > 0)
          {
            string subDirectory = file.Substring(0, index);
            if (!list.Contains(subDirectory))
            {
              list.Add(subDirectory);
            }
          }
        }
      }
      return list;
    }

    public System.IO.Stream GetStream(string file, System.IO.FileMode mode, System.IO.FileAccess access)
    {
      file = VerifyResourceName(file).Replace(Path.DirectorySeparatorChar, '.');
      return m_assembly.GetManifestResourceStream(m_root + '.' + file);
    }

    #endregion
  }
}
