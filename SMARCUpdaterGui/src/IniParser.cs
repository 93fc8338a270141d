using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace SMARCUpdaterGui
{
    /// <summary>
    /// Reads and parses INI files into sections of key/value pairs
    /// </summary>
    public class IniParser
    {
        /// <summary>
        /// Names are case-sensitive, so lookups must match the file's casing.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, string>> sections;

        /// <summary>
        /// Default constructor
        /// </summary>
        public IniParser()
        {
            sections = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Parses the config file
        /// </summary>
        /// <param name="filePath">Path to INI file</param>
        public void Parse(string filePath)
        {
            // Lines before the first header belong to no section and are skipped.
            var currentSection = string.Empty;

            foreach (string line in File.ReadLines(filePath))
            {
                // Only an untrimmed whole-line header counts; " [Location]" is read as a key/value
                // line.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Trim('[', ']');

                    if (!sections.ContainsKey(currentSection))
                        sections[currentSection] = new Dictionary<string, string>();
                }
                else if (!string.IsNullOrWhiteSpace(currentSection))
                {
                    var keyValue = line.Split('=');

                    // Lines with no '=' or several, such as comments or "a=b=c", are dropped; a
                    // repeated key keeps its last value.
                    if (keyValue.Length == 2)
                    {
                        string key = keyValue[0].Trim();
                        string value = keyValue[1].Trim();

                        sections[currentSection][key] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the value for the section and key
        /// </summary>
        /// <param name="section">Section name to read the value from</param>
        /// <param name="key">Key name to lookup</param>
        /// <returns>value if section + key found, else null</returns>
        public string GetValue(string section, string key)
        {
            if (sections.TryGetValue(section, out var values) && values.TryGetValue(key, out var value))
                return value;

            return null;
        }
    }
}
