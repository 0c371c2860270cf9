/*
 * Reads resources embedded in this assembly, finding them by the end of their manifest name rather
 * than the full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;

namespace cadmin_api.Helpers
{
    public class EmbeddedResourceUtils
    {
        private EmbeddedResourceUtils()
        {

        }
        /// <summary>
        /// Returns a UTF-8 reader, honouring a byte order mark, for the first manifest name ending
        /// with name, or null if none does; "b.sql" would also match "App.Scripts.ab.sql".
        /// </summary>
        public static StreamReader GetStream(Assembly assembly, string name)
        {

            string[] paths = assembly.GetManifestResourceNames();
            foreach (string path in paths)
            {
                if (path.EndsWith(name))
                {
                    return new StreamReader(assembly.GetManifestResourceStream(path), Encoding.UTF8, true);
                }
            }
            return null;
        }

        /// <summary>
        /// Requires name to match a resource, as the reader from GetStream is read directly; it is
        /// closed after reading to the end.
        /// </summary>
        public static string GetString(Assembly assembly, string name)
        {
            StreamReader reader = GetStream(assembly, name);
            string str = reader.ReadToEnd();
            reader.Close();
            return str;
        }

        public static string GetString(string name)
        {
            return GetString(typeof(EmbeddedResourceUtils).Assembly, name);
        }
        public static IList<string> GetMatchingPaths(string name)
        {
            return GetMatchingPaths(typeof(EmbeddedResourceUtils).Assembly, name);
        }

        private static IList<string> GetMatchingPaths(Assembly assembly, string name)
        {
            return assembly.GetManifestResourceNames().Where(p => p.EndsWith(name)).ToList();
        }


    }
}
