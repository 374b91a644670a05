// Replacement for the maker's Common.Xml library: reads an element's attribute as a value, or gives
// the default where the attribute is absent or can't be read. Numbers are in the invariant culture.
using System;
using System.Globalization;
using System.Xml;
using UnityEngine;

namespace Common.Xml
{
    public static class XmlParser
    {
        private static readonly DateTime j2000 = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);

        public static string ParseStringAttribute(string name, XmlElement element, string defaultValue)
        {
            return element.HasAttribute(name) ? element.GetAttribute(name) : defaultValue;
        }

        public static int ParseIntAttribute(string name, XmlElement element, int defaultValue)
        {
            int value;
            return int.TryParse(element.GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static bool ParseBoolAttribute(string name, XmlElement element, bool defaultValue)
        {
            bool value;
            return bool.TryParse(element.GetAttribute(name), out value) ? value : defaultValue;
        }

        public static float ParseFloatAttribute(string name, XmlElement element, float defaultValue)
        {
            float value;
            return float.TryParse(element.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        public static double ParseDoubleAttribute(string name, XmlElement element, double defaultValue)
        {
            double value;
            return double.TryParse(element.GetAttribute(name), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
        }

        /// <summary>
        /// "r g b a", each 0 to 1; the alpha may be left out and is then 1.
        /// </summary>
        public static Color ParseColorAttribute(string name, XmlElement element, Color defaultValue)
        {
            string[] parts = element.GetAttribute(name).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            float[] values = new float[] { 0.0f, 0.0f, 0.0f, 1.0f };

            if (parts.Length < 3 || parts.Length > 4)
            {
                return defaultValue;
            }

            for (int i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return defaultValue;
                }
            }

            return new Color(values[0], values[1], values[2], values[3]);
        }

        /// <summary>
        /// An ISO 8601 time, as seconds since J2000.
        /// </summary>
        public static double ParseUtcAttribute(string name, XmlElement element, double defaultValue)
        {
            DateTime value;
            return DateTime.TryParse(element.GetAttribute(name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value) ? (value - j2000).TotalSeconds : defaultValue;
        }
    }
}
