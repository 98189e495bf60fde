using System;
 

namespace System;
 
 /// <summary>
 /// Fills in Redis timeout and abortConnect settings a connection string leaves out; settings it
 /// already has are kept as written.
 /// </summary>
 internal static class StringExtentions
    {
        public static string? AppendRedisTimeout(this string? connectionString)
        {
            // Blank or whitespace input comes back as an empty string, not null.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return string.Empty;
            }

            connectionString = connectionString?.Trim();

            // A setting is only seen as present when written after a comma, so one placed first in
            // the string is added again.
            if (connectionString.IndexOf(",abortConnect", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Trailing commas are trimmed before each append so no empty ",," segment is made.
                connectionString = connectionString.TrimEnd(',') + ",abortConnect=false";
            }

            if (connectionString.IndexOf(",connectTimeout", StringComparison.OrdinalIgnoreCase) < 0)
            {
                connectionString = connectionString.TrimEnd(',') + ",connectTimeout=15000";
            }

            if (connectionString.IndexOf(",syncTimeout", StringComparison.OrdinalIgnoreCase) < 0)
            {
                connectionString = connectionString.TrimEnd(',') + ",syncTimeout=5000";
            }

            if (connectionString.IndexOf(",responseTimeout", StringComparison.OrdinalIgnoreCase) < 0)
            {
                connectionString = connectionString.TrimEnd(',') + ",responseTimeout=15000";
            }
            return connectionString;
        }
    }
