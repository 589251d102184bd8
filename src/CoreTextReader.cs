using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace DorbeRio.TacticoolConnector
{
    /// <summary>
    /// Reads Core.txt, the JSON object that DorbeRio's game-side overlay writes to
    /// Documents\DorbeRio. The connector never writes it.
    /// </summary>
    internal static class CoreTextReader
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// Returns the key's value as trimmed invariant text, or "" when the key is absent, null,
        /// or the text is no JSON object.
        /// </summary>
        public static string Value(string text, string key)
        {
            Dictionary<string, object> values;
            try
            {
                values = Json.DeserializeObject(text) as Dictionary<string, object>;
            }
            catch (ArgumentException)
            {
                return "";
            }
            object value;
            if (values == null || !values.TryGetValue(key, out value) || value == null) return "";
            return Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
        }
    }
}
