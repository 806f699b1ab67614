using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.WebAdaptor.ConfigureWebAdaptor
{
    /// <summary>
    /// The tool's arguments, each written as KEY=value. Keys are matched without regard to case;
    /// a value is kept as typed and may be empty.
    /// </summary>
    class CommandLineParams
    {
        #region Private Members

        private Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        #endregion

        #region Constructor

        /// <summary>
        /// Splits each argument at its first '='. An argument without one is not a property and is
        /// left out.
        /// </summary>
        public CommandLineParams(string[] args)
        {
            foreach (string arg in args)
            {
                int idx = arg.IndexOf('=');
                if (idx < 0)
                    continue;
                properties[arg.Substring(0, idx)] = arg.Substring(idx + 1);
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// The value of the key, or null when the key was not given.
        /// </summary>
        public string GetValue(string key)
        {
            string value;
            return properties.TryGetValue(key, out value) ? value : null;
        }

        public bool contains(string key)
        {
            return properties.ContainsKey(key);
        }

        public int GetPropertyCount()
        {
            return properties.Count;
        }

        public static void PrintHelp()
        {
            Console.WriteLine("Usage: ConfigureWebAdaptor KEY=value ...");
            Console.WriteLine("  MODE=server|portal   what to register with the Web Adaptor");
            Console.WriteLine("  WA_URL=<url>         the Web Adaptor's URL (https in portal mode)");
            Console.WriteLine("  URL=<url>            the URL of the server site or of the portal");
            Console.WriteLine("  USERNAME=<name>      an administrator account");
            Console.WriteLine("  PASSWORD=<password>  its password");
            Console.WriteLine("  ISADMIN=true|false   server mode: enable administrative access through the Web Adaptor");
            Console.WriteLine("  REINDEX=true|false   portal mode, optional (default true): reindex the portal");
        }
        #endregion
    }
}
