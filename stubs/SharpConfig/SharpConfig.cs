// Stands in for the SharpConfig library: a configuration of sections and settings, kept in a
// plain text file of "[Section]" lines followed by "Name = Value" lines.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SharpConfig
{
    public class Configuration
    {
        private readonly List<Section> _sections = new List<Section>();

        /// <summary>The section with this name, added when there is none.</summary>
        public Section this[string name]
        {
            get
            {
                Section section = _sections.Find(s => s.Name == name);
                if (section == null)
                {
                    section = new Section(name);
                    _sections.Add(section);
                }
                return section;
            }
        }

        /// <summary>Reads a file; blank lines are skipped, settings before any "[Section]" line go to section "".</summary>
        public static Configuration LoadFromFile(string filename)
        {
            var cfg = new Configuration();
            Section section = cfg[""];
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = cfg[line.Substring(1, line.Length - 2).Trim()];
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0) throw new InvalidDataException("Line is neither a section nor a setting: " + line);
                section[line.Substring(0, eq).Trim()].StringValue = line.Substring(eq + 1).Trim();
            }
            return cfg;
        }

        /// <summary>Writes every section that has settings.</summary>
        public void SaveToFile(string filename)
        {
            var text = new StringBuilder();
            foreach (Section section in _sections)
            {
                if (section.Settings.Count == 0) continue;
                text.AppendLine("[" + section.Name + "]");
                foreach (Setting setting in section.Settings) text.AppendLine(setting.Name + " = " + setting.StringValue);
                text.AppendLine();
            }
            File.WriteAllText(filename, text.ToString());
        }
    }

    public class Section
    {
        internal readonly string Name;
        internal readonly List<Setting> Settings = new List<Setting>();

        internal Section(string name)
        {
            Name = name;
        }

        /// <summary>The setting with this name, added with an empty value when there is none.</summary>
        public Setting this[string name]
        {
            get
            {
                Setting setting = Settings.Find(s => s.Name == name);
                if (setting == null)
                {
                    setting = new Setting(name);
                    Settings.Add(setting);
                }
                return setting;
            }
        }
    }

    public class Setting
    {
        internal readonly string Name;

        internal Setting(string name)
        {
            Name = name;
        }

        public string StringValue { get; set; } = "";

        /// <summary>The value as a whole number; throws FormatException when it is not one.</summary>
        public int IntValue
        {
            get => int.Parse(StringValue, CultureInfo.InvariantCulture);
            set => StringValue = value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
