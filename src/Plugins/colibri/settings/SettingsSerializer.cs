/*
 * Saves named settings as UTF-8 text, one "key=value" line each, and loads such text back into
 * the settings of a dictionary. On load a key the dictionary lacks is skipped, as is a line with
 * no '='; the value is everything after the first '=', so it may hold '=' itself. A missing file
 * throws FileNotFoundException to the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace colibri.settings
{
    public class SettingsSerializer
    {
        // No byte order mark, so text made from the saved bytes starts with the first key.
        private static readonly Encoding utf8 = new UTF8Encoding(false);

        public void Save(string path, Dictionary<string, ISetting> settings)
        {
            using (var stream = File.Create(path))
            {
                Save(stream, settings);
            }
        }

        public void Save(Stream stream, Dictionary<string, ISetting> settings)
        {
            // The caller's stream stays open: callers read a MemoryStream's bytes after saving.
            using (var writer = new StreamWriter(stream, utf8, 1024, true))
            {
                writer.NewLine = "\n";
                foreach (var pair in settings)
                {
                    writer.WriteLine(pair.Key + "=" + pair.Value.Serialize());
                }
            }
        }

        public void Load(string path, Dictionary<string, ISetting> settings)
        {
            using (var stream = File.OpenRead(path))
            {
                Load(stream, settings);
            }
        }

        public void Load(Stream stream, Dictionary<string, ISetting> settings)
        {
            using (var reader = new StreamReader(stream, utf8, true, 1024, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    int split = line.IndexOf('=');
                    if (split < 0)
                        continue;

                    ISetting setting;
                    if (settings.TryGetValue(line.Substring(0, split).Trim(), out setting))
                        setting.Deserialize(line.Substring(split + 1));
                }
            }
        }
    }
}
