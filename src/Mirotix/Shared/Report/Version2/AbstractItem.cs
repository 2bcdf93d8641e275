using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Mirotix.Platform.Xml;

namespace Mirotix.Shared.Report.Version2
{
    /// <summary>
    /// Base class for an item in a
    /// <see cref="ReportModel"/>. It
    /// supports serialization to XML.
    /// </summary>
    public abstract class AbstractItem
    {
        public Guid ID;
        public Dictionary<string, string> Assets = new Dictionary<string, string>();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="id">ID of the item</param>
        public AbstractItem(Guid id, IDictionary<string, string> assets)
        {
            ID = id;
            // A null assets dictionary leaves Assets empty. Duplicate keys keep the last value.
            if(assets != null)
            {
                foreach (var pair in assets)
                {
                    Assets[pair.Key] = pair.Value;
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="element">XML element in which the object is serialized</param>
        public AbstractItem(XElement element)
        {
            // The element name must equal the concrete type's name. This matches Serialize, so
            // renaming a subclass breaks files written before the rename.
            if (element.Name.LocalName != this.GetType().Name)
            {
                throw new ArgumentException();
            }

            // A missing ID attribute fails here.
            ID = element.Attribute("ID").Convert<Guid>();
            Assets.Clear();

            if(element.Element("Assets") != null)
            { 
                foreach (var child in element.Element("Assets").Elements())
                {
                    string val;
                    // Children that cannot convert to a string are skipped silently.
                    if (child.TryConvert(out val))
                    {
                        // Duplicate child names throw, because Add is used.
                        Assets.Add(child.Name.LocalName, val);
                    }
                }
            }
        }

        /// <summary>
        /// Serialize the object to XML.
        /// </summary>
        public virtual XElement Serialize()
        {
            XElement root = new XElement(this.GetType().Name,
                    new XAttribute("ID", ID));

            // The Assets element is written only when there are assets, and the constructor
            // accepts it being absent. Keys must be valid XML names.
            if (Assets.Count > 0)
            {
                root.Add(new XElement("Assets", Assets.Select(pair => new XElement(pair.Key, pair.Value))));
            }

            return root;
        }

        public abstract Dictionary<Label, string> GenerateLabels(State state, List<Tuple<Device, DeviceDetails>> devices, FormatOptions formatOptions);
    }
}
