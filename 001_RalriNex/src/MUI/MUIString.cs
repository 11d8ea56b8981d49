using System;
using System.Collections.Generic;
using System.IO;

namespace MUI
{
    /// <summary>
    /// Captions of one language from an INI file. A section is named by the decimal language id,
    /// for example [1033], and holds KEY=value lines.
    /// </summary>
    public class MUIString
    {
        private Dictionary<String, String> Strings = new Dictionary<String, String>();

        /// <summary>
        /// A relative file name is taken from the program's own folder, where the INI ships. A
        /// missing file leaves every caption empty.
        /// </summary>
        public MUIString(String fileName, UInt32 languageId)
        {
            String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (!File.Exists(path))
                return;

            String section = "[" + languageId + "]";
            bool inSection = false;
            foreach (String rawLine in File.ReadAllLines(path))
            {
                String line = rawLine.Trim();
                if (line.StartsWith("["))
                {
                    inSection = (line == section);
                }
                else if (inSection)
                {
                    int equal = line.IndexOf('=');
                    if (equal > 0)
                        Strings[line.Substring(0, equal).Trim()] = line.Substring(equal + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Returns an empty string, never null, when the section or the key is missing.
        /// </summary>
        public String GetString(String key)
        {
            String value;
            if (Strings.TryGetValue(key, out value))
                return value;
            return String.Empty;
        }
    }
}
