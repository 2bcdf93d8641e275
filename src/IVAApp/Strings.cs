using System.Reflection;
using System.Threading;
using System.Windows;

namespace IVAApp {
  public class Strings {
    private const string Name = "Strings";
    private const string Path = "Strings";
    private const string FileFormat = "{{culture}}.{{name}}.po";
    private const string DefaultCulture = "en";

    private static object m_lock = new object();
    private static System.Globalization.CultureInfo m_culture = null;

    private static GettextSharp.CatalogManager m_catalogManager;
    /// <summary>
    /// Double-checked locking means concurrent first callers build the catalog only once. Later
    /// calls skip the lock.
    /// </summary>
    public static GettextSharp.CatalogManager Manager {
      get {
        if (m_catalogManager == null) {
          lock (m_lock) {
            if (m_catalogManager == null) {
              m_catalogManager = new GettextSharp.CatalogManager (Name, Assembly.GetExecutingAssembly (), Path, FileFormat, DefaultCulture);
            }
          }
        }
        return m_catalogManager;
      }
    }

    /// <summary>
    /// Retrieves or sets the culture used for .NET string translations.
    /// </summary>
    /// <remarks>When null, the current thread culture will be used, instead.</remarks>
    public static System.Globalization.CultureInfo Culture {
      get {
        return m_culture;
      }
      set {
        m_culture = value;
      }
    }

    /// <summary>
    /// Translates the specified string to another string in the same culture.
    /// </summary>
    public static string T (string t) {
      return T ((System.Globalization.CultureInfo)null, t);
    }

    public static string T (System.Globalization.CultureInfo culture, string t) {
      // Null or empty text is returned unchanged, without touching the catalog.
      if (string.IsNullOrEmpty (t))
        return t;
      var catalog = Manager;
      // Culture precedence is the explicit argument first, then the Culture property, then the
      // current thread's UI culture.
      return catalog.GetString (culture ?? m_culture ?? Thread.CurrentThread.CurrentUICulture, t);
    }

    /// <summary>
    /// Translate-and-Format the specified string to another string in the same culture.
    /// </summary>
    public static string T (string t, params object[] parameters) {
      return T ((System.Globalization.CultureInfo)null, t, parameters);
    }

    public static string T (System.Globalization.CultureInfo culture, string t, params object[] parameters) {
      if (string.IsNullOrEmpty (t))
        return t;
      // Translation happens before formatting, so the catalog key is the unformatted text and its
      // placeholders must survive translation. For null or empty text the parameters are ignored.
      return string.Format (T (culture, t), parameters);
    }

    public static string M (string t) {
      return t;
    }

  }

}
