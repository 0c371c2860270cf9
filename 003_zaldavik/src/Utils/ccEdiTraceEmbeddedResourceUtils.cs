/*
 * Reads resources embedded in an assembly by matching the end of their manifest names or any part
 * of them. GetStream finds the first match and opens it as UTF-8 text, GetString reads that whole
 * stream into a string, and GetMatchingPaths lists every name that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using System.IO;
using System.Text;
using System.Collections;
namespace zaldavik.Utils
{
    public class ccEdiTraceEmbeddedResourceUtils
    {

        /// <summary>
        /// The constructor is private, so callers use only the static members.
        /// </summary>
        private ccEdiTraceEmbeddedResourceUtils()
        {
        }

        public static StreamReader GetStream(Assembly assembly, string name)
        {
            // Matching is by suffix, and the first name in manifest order wins: "a.sql" matches
            // both "X.Scripts.a.sql" and "X.Scripts.data.sql", so pass a name specific enough to
            // match one resource.
            foreach (var resourceName in assembly.GetManifestResourceNames())
            {
                if (resourceName.EndsWith(name))
                {
                    // Passing true lets a byte order mark in the resource override the UTF-8
                    // default.
                    return new System.IO.StreamReader(
                        assembly.GetManifestResourceStream(resourceName)
                        , System.Text.Encoding.UTF8
                        , true);
                }
            }

            // Returns null when no resource name ends with the given name.
            return null;
        }

        public static string GetString(Assembly assembly, string name)
        {
            StreamReader streamReader = GetStream(assembly, name);
            // The resource must exist, because a null stream from GetStream fails here with a
            // NullReferenceException.
            string data = streamReader.ReadToEnd();
            streamReader.Close();
            return data;
        }

        public static string GetString(string name)
        {
            return GetString(typeof(ccEdiTraceEmbeddedResourceUtils).Assembly, name);
        }

        public static IList<string> GetMatchingPaths(string name, bool strict = true)
        {
            return GetMatchingPaths(typeof(ccEdiTraceEmbeddedResourceUtils).Assembly, name, strict);
        }

        /// <summary>
        /// When strict is true only names ending with the given name are returned; otherwise any
        /// name containing it is returned. An empty list means nothing matched.
        /// </summary>
        public static IList<string> GetMatchingPaths(Assembly assembly, string name, bool strict = true)
        {
            if (strict)
            {
                return assembly.GetManifestResourceNames().Where(p => p.EndsWith(name)).ToList();
            }
            else
            {
                return assembly.GetManifestResourceNames().Where(p => p.Contains(name)).ToList();
            }
        }
    }
}
