/*
 * Reads query parameters from the launch URL; both public methods parse Application.absoluteURL
 * again on every call through ParseQuery.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TellaRel.DeepLink
{
    /// <summary>
    /// Reads the query parameters of the URL the app was launched with (Application.absoluteURL).
    /// </summary>
    public static class AppInfoUtility
    {
        /// <summary>
        /// The parameter's value, empty when it has none, null when it is absent.
        /// </summary>
        public static string ExtractLaunchParameter(string parameterName)
        {
            return ParseQuery(Application.absoluteURL).TryGetValue(parameterName, out var value) ? value : null;
        }

        public static bool IsLaunchParameterPresent(string parameterName)
        {
            return ParseQuery(Application.absoluteURL).ContainsKey(parameterName);
        }

        internal static Dictionary<string, string> ParseQuery(string url)
        {
            var parameters = new Dictionary<string, string>();
            // url must not be null; without a '?' the result is empty.
            var start = url.IndexOf('?');
            if (start < 0)
            {
                return parameters;
            }

            var end = url.IndexOf('#', start);
            // Only the text between '?' and the first '#' after it is read.
            var query = end < 0 ? url.Substring(start + 1) : url.Substring(start + 1, end - start - 1);
            // Example: ?x=1&y&z=a+b%21 gives x as 1, y as empty and z as 'a b!'. Empty pairs from
            // '&&' are skipped, and a repeated key keeps its last value.
            foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                var key = separator < 0 ? pair : pair.Substring(0, separator);
                var value = separator < 0 ? string.Empty : pair.Substring(separator + 1);
                parameters[Unescape(key)] = Unescape(value);
            }

            return parameters;
        }

        private static string Unescape(string text)
        {
            // Plus signs become spaces before percent-decoding, so %2B still yields a literal
            // plus.
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
