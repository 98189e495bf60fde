/*
 * Adds default abortConnect, connectTimeout, syncTimeout and responseTimeout entries to a Redis
 * settings dictionary, keeping any value already present and doing nothing for null.
 */
using System.Collections.Generic;

namespace System.Collections.Generic;

 internal static class DictionaryExtentions
 {
        public static void AppendRedisTimeout(this IDictionary<string, string> connections)
        {
            if (connections == null)
            {
                return;
            }

            // ContainsKey follows the dictionary's own comparer, so whether "AbortConnect" counts
            // as present depends on how the caller built the dictionary.
            if (!connections.ContainsKey("abortConnect"))
            {
                connections.Add("abortConnect", "false");
            }

            if (!connections.ContainsKey("connectTimeout"))
            {
                connections.Add("connectTimeout", "15000");
            }

            if (!connections.ContainsKey("syncTimeout"))
            {
                connections.Add("syncTimeout", "5000");
            }

            if (!connections.ContainsKey("responseTimeout"))
            {
                connections.Add("responseTimeout", "15000");
            }
        }
 }
