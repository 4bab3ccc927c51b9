using System.Collections;

namespace lanvaria.Objects
{
    /// <summary>A plug-in's query to the server: XML in, XML out.</summary>
    public delegate string PluginQueryInvoker(string xml);

    /// <summary>Hands a result table on.</summary>
    public delegate void MethodInvokerHash(Hashtable data);

    /// <summary>A call with no arguments (timer handlers).</summary>
    public delegate void MethodInvokerSimple();
}
