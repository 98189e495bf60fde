using System.Collections.Generic;

namespace System.Collections.Generic;

 internal static class DictionaryExtentions
 {
        /// <summary>
        /// Adds the same four Redis defaults as the string version to a key/value form, leaving
        /// keys already present as they are.
        /// </summary>
        public static void AppendRedisTimeout(this IDictionary<string, string> connectionString)
        {
            // A null dictionary is left alone.
            if (connectionString == null)
            {
                return;
            }

            // ContainsKey follows the dictionary's own comparer, so a key in different case counts
            // as absent unless that comparer ignores case.
            if (!connectionString.ContainsKey("abortConnect"))
            {
                connectionString.Add("abortConnect", "false");
            }

            if (!connectionString.ContainsKey("connectTimeout"))
            {
                connectionString.Add("connectTimeout", "15000");
            }

            if (!connectionString.ContainsKey("syncTimeout"))
            {
                connectionString.Add("syncTimeout", "5000");
            }

            if (!connectionString.ContainsKey("responseTimeout"))
            {
                connectionString.Add("responseTimeout", "15000");
            }
        }
 }
