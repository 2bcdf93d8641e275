using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Mirotix.Platform.Xml
{
  public static class LinqXmlExtensions
  {
    /// <summary>
    /// Converts the XML attribute value to the target type
    /// </summary>
    /// <typeparam name="T">The return type</typeparam>
    /// <param name="attribute">The XML attribute</param>
    /// <returns>The attribute value convertered to T</returns>
    /// <exception cref="ArgumentNullException">The XML attribute or attribute value do not exist</exception>
    public static T Convert<T>(this XAttribute attribute)
    {
      if (attribute == null)
      {
        throw new ArgumentNullException("XML attribute does not exist");
      }
      else if (attribute.Value == null)
      {
        throw new ArgumentNullException("XML attribute value does not exist");
      }
      if (typeof(T) == typeof(DateTime) ||
          typeof(T) == typeof(DateTime?))
      {
        // Parsed with DateTimeStyles.RoundtripKind so a trailing "Z" or offset keeps its
        // DateTimeKind rather than being shifted to local time. The invariant culture is used as the
        // format provider.
        return (T)(object)DateTime.Parse(attribute.Value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
      }
      else if (typeof(T) == typeof(TimeSpan) ||
               typeof(T) == typeof(TimeSpan?))
      {
        // TimeSpan is parsed directly rather than through the type converter; TryAdd writes
        // TimeSpans with ToString, so the two stay symmetric.
        return (T)(object)TimeSpan.Parse(attribute.Value.Trim());
      }
      else
      {
        // Any other type goes through its TypeDescriptor converter on the trimmed text, in the
        // invariant culture that XAttribute writes numbers in. A failed parse throws; TryConvert
        // catches that and returns false.
        return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(attribute.Value.Trim());
      }
    }

    /// <summary>
    /// Attempts to convert the XML attribute value to the target type
    /// </summary>
    /// <typeparam name="T">The return type</typeparam>
    /// <param name="attribute">The XML attribute</param>
    /// <param name="t">The converted attribute value</param>
    /// <returns>True if conversion succeeds, false otherwise</returns>
    public static bool TryConvert<T>(this XAttribute attribute, out T t)
    {
      if (attribute == null || attribute.Value == null)
      {
        t = default(T);
        return false;
      }

      try
      {
        t = attribute.Convert<T>();
        return true;
      }
      catch
      {
        t = default(T);
        return false;
      }
    }

    /// <summary>
    /// Attempts to convert the XML element attribute value to the target type
    /// </summary>
    /// <typeparam name="T">The return type</typeparam>
    /// <param name="element">The XML element</param>
    /// <param name="attributeName">The XML attribue</param>
    /// <param name="t">The converted attribute value</param>
    /// <returns>True if conversion succeeds, false otherwise</returns>
    /// <exception cref="NullReferenceException">The XML element does not exist</exception>
    /// <exception cref="ArgumentNullException">The XML attribute name does not exist</exception>
    public static bool TryConvertValue<T>(this XElement element, XName attributeName, out T t)
    {
      if (element == null)
      {
        throw new NullReferenceException("XML element does not exist");
      }
      else if (attributeName == null)
      {
        throw new ArgumentNullException("XML attribute name argument is null");
      }
      var attribute = element.Attribute(attributeName);
      if (attribute != null)
      {
        return attribute.TryConvert(out t);
      }
      t = default(T);
      return false;
    }

    /// <summary>
    /// Unlike the attribute version, DateTime and TimeSpan have no special case here, so they rely
    /// on the type converter alone.
    /// </summary>
    public static T Convert<T>(this XElement element)
    {
      if (element == null)
      {
        throw new ArgumentNullException("XML element does not exist");
      }
      else if (element.Value == null)
      {
        throw new ArgumentNullException("XML element value does not exist");
      }
      return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(element.Value.Trim());
    }

    public static bool TryConvert<T>(this XElement element, out T t)
    {
      if (element == null || element.Value == null)
      {
        t = default(T);
        return false;
      }

      try
      {
        t = element.Convert<T>();
        return true;
      }
      catch
      {
        t = default(T);
        return false;
      }
    }

    /// <summary>
    /// Null values add nothing. TimeSpan is stored as its ToString text so Convert&lt;TimeSpan&gt;
    /// can parse it back with TimeSpan.Parse.
    /// </summary>
    public static void TryAdd(this XElement element, string property, object value)
    {
      if (value != null)
      {
        if (value.GetType() == typeof(TimeSpan) ||
            value.GetType() == typeof(TimeSpan?))
        {
          value = value.ToString();
        }
        element.Add(new XAttribute(property, value));
      }
    }

    /// <summary>
    /// Attributes can't be inserted at a position in place, so all of them are copied to a list and
    /// replaced as a whole. The index must be between 0 and the current attribute count, or
    /// List.Insert throws.
    /// </summary>
    public static void Insert(this XElement element, int index, XAttribute attribute)
    {
      var tempAttributes = element.Attributes().ToList();
      tempAttributes.Insert(index, attribute);
      element.ReplaceAttributes(tempAttributes);
    }
  }

  public class XmlUtilities
  {
    /// <summary>
    /// The wrapper gives XmlSerializer a fixed root, so the value's content and attributes can be
    /// lifted out of "Outer/Inner" whatever T is.
    /// </summary>
    [Serializable]
    [XmlRoot("Outer")]
    public class Outer<T>
    {
      public T Inner;
    }

    public static void Serialise<T>(T obj, XmlElement to)
    {
      var outer = new Outer<T> { Inner = obj };
      var writer = new System.IO.StringWriter();
      var xs = new XmlSerializer(typeof(Outer<T>));
      xs.Serialize(writer, outer);

      // Building the fragment in the target's own document keeps the copied attribute clones owned
      // by that document, so SetAttributeNode accepts them.
      var fragment = to.OwnerDocument.CreateDocumentFragment();
      fragment.InnerXml = writer.ToString();

      var element = fragment.SelectSingleNode("Outer/Inner");
      // Only the inner XML and attributes are copied. The target keeps its own element name, and
      // any earlier attributes with the same names are overwritten.
      to.InnerXml = element.InnerXml;
      foreach (XmlAttribute at in element.Attributes)
      {
        to.SetAttributeNode((XmlAttribute)at.Clone());
      }
    }
    public static T Deserialise<T>(XmlElement e)
    {
      var type = typeof(T);
      var rootAttrib = (XmlRootAttribute)Attribute.GetCustomAttribute(type, typeof(XmlRootAttribute));
      var rootName = (rootAttrib != null) ? rootAttrib.ElementName : type.Name;
      // XmlSerializer expects the root name from XmlRoot, or the type name. An element with
      // another name is copied under that name first.
      e = (e.Name != rootName) ? CopyElement(e, rootName) : e;
      var xs = new XmlSerializer(type);
      return (T)xs.Deserialize(new XmlNodeReader(e));
    }

    public static XmlElement CopyElement(XmlElement from, string toName)
    {
      return CopyElement(from, toName, from.NamespaceURI);
    }
    public static XmlElement CopyElement(XmlElement from, string toName, string namespaceURI)
    {
      // The copy is created in the same document but is never added to the tree. Its content and
      // attributes are copied, not moved.
      XmlElement to = from.OwnerDocument.CreateElement(toName, namespaceURI);
      to.InnerXml = from.InnerXml;
      foreach (XmlAttribute at in from.Attributes)
      {
        to.SetAttributeNode((XmlAttribute)at.Clone());
      }
      return to;
    }
  }
}
