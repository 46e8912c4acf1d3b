/*
 * Reads one Boolean from Config.ini beside the executable by scanning its lines once and
 * remembering the latest [section] header. It returns the first matching key whose value parses; a
 * missing file or no match yields defaultValue.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace AutoUpdate
{
    /// <summary>
    /// 读取程序目录下的 Config.ini
    /// </summary>
    public static class IniConfigMgr
    {
        /// <summary>
        /// 取 [section] 中 key 的值；文件、节或键不存在时返回默认值
        /// </summary>
        public static bool GetConfig(String section, String key, bool defaultValue)
        {
            String iniFile = Path.Combine(Application.StartupPath, "Config.ini");
            if (!File.Exists(iniFile))
            {
                return defaultValue;
            }

            String currentSection = null;
            foreach (String rawLine in File.ReadAllLines(iniFile))
            {
                String line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Spaces inside the brackets are dropped, so "[ Setting ]" names the section
                    // Setting.
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                // A count of 2 keeps any further '=' in the value; a line without '=' gives one
                // part and is skipped.
                String[] pair = line.Split(new char[] { '=' }, 2);
                bool value;
                // Names compare case-insensitively, and a value that fails to parse, like "yes",
                // is passed over so a later line can still match.
                if (pair.Length == 2 && String.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && String.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase)
                    && Boolean.TryParse(pair[1].Trim(), out value))
                {
                    return value;
                }
            }

            return defaultValue;
        }
    }
}
