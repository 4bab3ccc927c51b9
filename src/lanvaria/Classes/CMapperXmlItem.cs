namespace lanvaria.Classes
{
    /// <summary>
    /// One keyed entry of an item set: either a plain value, or an id with a name.
    /// </summary>
    public class CMapperXmlItem
    {
        public string Key;
        public string Value;
        public string Id;
        public string Name;

        public static CMapperXmlItem GetItem(string key, string value)
        {
            CMapperXmlItem item = new CMapperXmlItem();
            item.Key = key;
            item.Value = value ?? "";
            return item;
        }

        public static CMapperXmlItem GetItem(string key, int id, string name)
        {
            return GetItem(key, id.ToString(), name);
        }

        public static CMapperXmlItem GetItem(string key, string id, string name)
        {
            CMapperXmlItem item = new CMapperXmlItem();
            item.Key = key;
            item.Id = id ?? "";
            item.Name = name ?? "";
            return item;
        }

        /// <summary>The value of a value item, the name of an id/name item.</summary>
        public static string GetValueName(CMapperXmlItem item)
        {
            if (item == null) return null;
            return item.Id != null ? item.Name : item.Value;
        }
    }
}
