using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QUARIRIX
{
    /// <summary>
    /// Writes keys into an INI file: [section] headers followed by key=value lines.
    /// </summary>
    public class ManagementINI
    {
        private readonly string path;

        public ManagementINI(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Sets key=value under [section], creating the file or the section when missing and
        /// replacing the key's old value. Names match without regard to case; other lines stay.
        /// </summary>
        public void WriteFile(string section, string key, string value)
        {
            List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
            string line = key + "=" + value;
            int i = lines.FindIndex(l => l.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                lines.Add("[" + section + "]");
                lines.Add(line);
            }
            else
            {
                // The section ends at the next header or at the end of the file.
                for (i++; i < lines.Count && !lines[i].TrimStart().StartsWith("["); i++)
                {
                    if (lines[i].Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines.RemoveAt(i);
                        break;
                    }
                }
                lines.Insert(i, line);
            }
            File.WriteAllLines(path, lines);
        }
    }
}
