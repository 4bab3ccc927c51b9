using System;

namespace lanvaria.LogServer
{
    public static class Log
    {
        /// <summary>Writes a line with the time to the process's error output.</summary>
        public static void Write(string text)
        {
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1}", DateTime.Now, text);
        }
    }
}
