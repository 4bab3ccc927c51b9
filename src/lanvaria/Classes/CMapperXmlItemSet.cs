using System.Collections.Generic;

namespace lanvaria.Classes
{
    /// <summary>
    /// A named set of items (Name, and IdName to tell sets of one name apart) with nested sets.
    /// </summary>
    public class CMapperXmlItemSet
    {
        public string Name;
        public string IdName;
        public CMapperXmlItemSetCollection SubSets = new CMapperXmlItemSetCollection();

        readonly List<CMapperXmlItem> m_Items = new List<CMapperXmlItem>();

        public void Add(CMapperXmlItem item)
        {
            m_Items.Add(item);
        }

        public int Count
        {
            get { return m_Items.Count; }
        }

        public CMapperXmlItem this[int index]
        {
            get { return m_Items[index]; }
        }
    }
}
