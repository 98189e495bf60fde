/*
 * Appends the Redis timeout settings that are missing from a connection string, and returns an
 * empty string for a null or blank one.
 */
using System;
 

namespace System;
 
 internal static class StringExtentions
    {
        public static string? AppendRedisTimeout(this string? connectionString)
        {
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return string.Empty;
            }

            connectionString = connectionString?.Trim();

            // The name of each setting, so one is seen as present wherever it stands and however it
            // is spaced.
            var names = new HashSet<string>(connectionString.Split(',').Select(part => part.Split('=')[0].Trim()), StringComparer.OrdinalIgnoreCase);
            if (!names.Contains("abortConnect"))
            {
                // TrimEnd drops a trailing comma before appending. For example, "host:6379,"
                // becomes
                // "host:6379,abortConnect=false,connectTimeout=15000,syncTimeout=5000,responseTimeout=15000",
                // while "host:6379,connectTimeout=500" keeps 500 and gains only the other three.
                connectionString = connectionString.TrimEnd(',') + ",abortConnect=false";
            }

            if (!names.Contains("connectTimeout"))
            {
                connectionString = connectionString.TrimEnd(',') + ",connectTimeout=15000";
            }

            if (!names.Contains("syncTimeout"))
            {
                connectionString = connectionString.TrimEnd(',') + ",syncTimeout=5000";
            }

            if (!names.Contains("responseTimeout"))
            {
                connectionString = connectionString.TrimEnd(',') + ",responseTimeout=15000";
            }
            // The names are collected once from the trimmed input, so the settings appended above
            // never affect one another's checks.
            return connectionString;
        }
    }
