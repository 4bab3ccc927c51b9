using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace lanvaria.Classes
{
    /// <summary>
    /// A list of item sets and its XML form, in which every call between the server and a
    /// plug-in is written:
    /// &lt;root name="..."&gt;&lt;set name="..." id="..."&gt;&lt;item key="..." [id="..."]&gt;value or
    /// name&lt;/item&gt;&lt;subsets name="..."&gt;&lt;set&gt;...&lt;/set&gt;&lt;/subsets&gt;&lt;/set&gt;&lt;/root&gt;
    /// </summary>
    public class CMapperXmlItemSetCollection
    {
        public string Name;

        readonly List<CMapperXmlItemSet> m_Sets = new List<CMapperXmlItemSet>();

        public CMapperXmlItemSetCollection()
        {
        }

        public CMapperXmlItemSetCollection(string name)
        {
            Name = name;
        }

        public void Add(CMapperXmlItemSet set)
        {
            m_Sets.Add(set);
        }

        public int Count
        {
            get { return m_Sets.Count; }
        }

        public CMapperXmlItemSet this[int index]
        {
            get { return m_Sets[index]; }
        }

        public string WriteToXml(string rootName)
        {
            return ToXml(rootName, this);
        }

        public static string ToXml(string rootName, CMapperXmlItemSetCollection collection)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            // Disposing the writer flushes it into sb, so ToString must come after the using
            // block.
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement(rootName);
                WriteSets(writer, collection);
                writer.WriteEndElement();
            }
            return sb.ToString();
        }

        /// <summary>Reads what ToXml writes; null for null, empty or malformed XML.</summary>
        public static CMapperXmlItemSetCollection FromXml(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                // The root element's name is not checked; any root is read.
                return ReadSets(doc.DocumentElement);
            }
            catch (XmlException)
            {
                // Only XmlException is caught; exceptions from building items still propagate.
                return null;
            }
        }

        static void WriteSets(XmlWriter writer, CMapperXmlItemSetCollection collection)
        {
            // A null name writes no attribute, and Attribute() then reads it back as null, so null
            // and "" stay distinct.
            if (collection.Name != null) writer.WriteAttributeString("name", collection.Name);
            foreach (CMapperXmlItemSet set in collection.m_Sets)
            {
                writer.WriteStartElement("set");
                if (set.Name != null) writer.WriteAttributeString("name", set.Name);
                if (set.IdName != null) writer.WriteAttributeString("id", set.IdName);
                for (int i = 0; i < set.Count; i++)
                {
                    CMapperXmlItem item = set[i];
                    writer.WriteStartElement("item");
                    // key is always written, so a null key reads back as "" rather than null.
                    writer.WriteAttributeString("key", item.Key ?? "");
                    if (item.Id != null) writer.WriteAttributeString("id", item.Id);
                    writer.WriteString(CMapperXmlItem.GetValueName(item) ?? "");
                    writer.WriteEndElement();
                }
                // An empty, unnamed SubSets writes nothing, so after a round trip SubSets is not
                // set from the XML.
                if (set.SubSets != null && (set.SubSets.Name != null || set.SubSets.Count > 0))
                {
                    writer.WriteStartElement("subsets");
                    WriteSets(writer, set.SubSets);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        static CMapperXmlItemSetCollection ReadSets(XmlElement element)
        {
            CMapperXmlItemSetCollection collection = new CMapperXmlItemSetCollection(Attribute(element, "name"));
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement setElement = node as XmlElement;
                // Whitespace, comments and elements other than "set" are skipped.
                if (setElement == null || setElement.Name != "set") continue;
                CMapperXmlItemSet set = new CMapperXmlItemSet();
                set.Name = Attribute(setElement, "name");
                set.IdName = Attribute(setElement, "id");
                foreach (XmlNode child in setElement.ChildNodes)
                {
                    XmlElement childElement = child as XmlElement;
                    if (childElement == null) continue;
                    if (childElement.Name == "item")
                    {
                        string id = Attribute(childElement, "id");
                        string key = Attribute(childElement, "key");
                        // An id attribute selects the three-argument GetItem; the element text is
                        // passed either way.
                        set.Add(id != null ? CMapperXmlItem.GetItem(key, id, childElement.InnerText) : CMapperXmlItem.GetItem(key, childElement.InnerText));
                    }
                    else if (childElement.Name == "subsets")
                    {
                        // If a set has several subsets elements, the last one replaces the others.
                        set.SubSets = ReadSets(childElement);
                    }
                }
                collection.Add(set);
            }
            return collection;
        }

        static string Attribute(XmlElement element, string name)
        {
            // GetAttribute returns "" for a missing attribute, so HasAttribute keeps "missing"
            // (null) apart from "empty" ("").
            return element.HasAttribute(name) ? element.GetAttribute(name) : null;
        }
    }
}
