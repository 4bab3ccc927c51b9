// Command line of the server stand-in: runs the module store, shows the plug-in's answers or calls its methods.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using lanvaria.Objects;
using lanvaria.Classes;

namespace LanvariaHost
{
    static class Program
    {
        const string Usage =
            "usage: LanvariaHost.exe --store DIR [--port N]\n" +
            "       LanvariaHost.exe [--data DIR] [--user LOGIN] [--http] [--headers TEXT] [--remote ADDR] [--show] [--idform GUID] [METHOD [JSON]]\n" +
            "with no METHOD and no --show, lines \"[--user LOGIN] [--http] [--headers TEXT] [--remote ADDR] METHOD [JSON]\" are read from standard input";

        /// <summary>The options of one call.</summary>
        class CallOptions
        {
            public string User;
            public bool Http;
            public ArrayList Headers = new ArrayList();
            public string Remote;
        }

        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            try
            {
                return Run(args);
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }

        static int Run(string[] args)
        {
            string data = "data";
            string store = null;
            string port = "0";
            string idform = null;
            bool show = false;
            CallOptions options = new CallOptions();
            ArrayList positional = new ArrayList();
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                Func<string> value = () => ++i < args.Length ? args[i] : Missing(name);
                if (CallOption(name, value, options)) continue;
                switch (name)
                {
                    case "--data": data = value(); break;
                    case "--store": store = value(); break;
                    case "--port": port = value(); break;
                    case "--show": show = true; break;
                    case "--idform": idform = value(); break;
                    default:
                        if (name.StartsWith("--")) throw new ArgumentException("unknown option " + name);
                        positional.Add(name);
                        break;
                }
            }
            if (positional.Count > 2) throw new ArgumentException("too many arguments");

            if (store != null)
            {
                int n;
                if (positional.Count > 0 || !int.TryParse(port, out n) || n < 0 || n > 65535) throw new ArgumentException("bad store arguments");
                using (ModuleStore shop = new ModuleStore(store, n))
                {
                    shop.Start();
                    Console.WriteLine(shop.Url);
                    Thread.Sleep(Timeout.Infinite);
                }
            }

            Server server = new Server(data);
            if (show)
                Show(server, idform);
            else if (positional.Count > 0)
                Call(server, (string)positional[0], positional.Count > 1 ? (string)positional[1] : null, options);
            else
            {
                TextReader input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length > 0 && !line.StartsWith("#")) CallLine(server, line);
                }
            }
            return 0;
        }

        /// <summary>One input line: options for this line, the method, and the rest of the line as JSON.</summary>
        static void CallLine(Server server, string line)
        {
            CallOptions options = new CallOptions();
            int pos = 0;
            while (true)
            {
                string word = NextWord(line, ref pos);
                if (word == null) throw new ArgumentException("no method in line: " + line);
                Func<string> value = () => NextWord(line, ref pos) ?? Missing(word);
                if (CallOption(word, value, options)) continue;
                if (word.StartsWith("--")) throw new ArgumentException("unknown option " + word);
                string json = line.Substring(pos).Trim();
                Call(server, word, json.Length > 0 ? json : null, options);
                return;
            }
        }

        static bool CallOption(string name, Func<string> value, CallOptions options)
        {
            switch (name)
            {
                case "--user": options.User = value(); return true;
                case "--http": options.Http = true; return true;
                case "--headers": options.Headers.Add(value()); return true;
                case "--remote": options.Remote = value(); return true;
            }
            return false;
        }

        static void Call(Server server, string method, string json, CallOptions options)
        {
            string headers = string.Join("\r\n", (string[])options.Headers.ToArray(typeof(string)));
            Hashtable result = server.Call(method, json, options.User, options.Http, headers, options.Remote);
            string outHeaders = result["httpheaders"] as string;
            result.Remove("httpheaders");
            if (options.Http && outHeaders != null)
                foreach (string line in outHeaders.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                    Console.WriteLine("headers: " + line);
            bool indents = ParserJSON.UseIndents;
            ParserJSON.UseIndents = true;
            Console.WriteLine(ParserJSON.GetString(result));
            ParserJSON.UseIndents = indents;
        }

        static void Show(Server server, string idform)
        {
            string xml = null;
            if (idform != null)
            {
                CMapperXmlItemSetCollection collection = new CMapperXmlItemSetCollection();
                CMapperXmlItemSet set = new CMapperXmlItemSet();
                set.Add(CMapperXmlItem.GetItem("idform", idform));
                collection.Add(set);
                xml = collection.WriteToXml("input");
            }
            WebClientPlugin.GeneralClass plugin = server.Plugin;
            Print("GetId", plugin.GetId());
            Print("GetInterfaceVersion", plugin.GetInterfaceVersion(0));
            Print("GetModuleVersion", plugin.GetModuleVersion());
            Print("GetModuleName", plugin.GetModuleName());
            Print("GetForms", plugin.GetForms());
            Print("GetInputParams", plugin.GetInputParams(xml));
            Print("GetOutputParams", plugin.GetOutputParams(xml));
            Print("ShowDesign", plugin.ShowDesign(""));
            Print("StopShow", plugin.StopShow(""));
            Print("CreateControl", plugin.CreateControl(""));
            Print("GetCurrentFillInfo", plugin.GetCurrentFillInfo(""));
            Print("GetControlResult", plugin.GetControlResult(""));
            Print("GetDBUpdate", plugin.GetDBUpdate());
        }

        static void Print(string name, object value)
        {
            Console.WriteLine("== " + name);
            Console.WriteLine(value == null ? "null" : value.ToString());
        }

        /// <summary>The next word of a line from pos ("..." keeps spaces in a word); null at the end.</summary>
        static string NextWord(string line, ref int pos)
        {
            while (pos < line.Length && char.IsWhiteSpace(line[pos])) pos++;
            if (pos >= line.Length) return null;
            int start = pos;
            if (line[pos] == '"')
            {
                int end = line.IndexOf('"', pos + 1);
                if (end < 0) throw new ArgumentException("unclosed quote in line: " + line);
                pos = end + 1;
                return line.Substring(start + 1, end - start - 1);
            }
            while (pos < line.Length && !char.IsWhiteSpace(line[pos])) pos++;
            return line.Substring(start, pos - start);
        }

        static string Missing(string option)
        {
            throw new ArgumentException("a value is missing after " + option);
        }
    }
}
