using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace PicView
{
    /// <summary>
    /// Settings as string values under their keys, stored as a JSON object in one file. A key
    /// that is not stored means the default that its reader passes.
    /// </summary>
    internal sealed class Settings
    {
        readonly string file;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public Settings(string file)
        {
            this.file = file;
            try
            {
                // A missing or unreadable file means no stored values.
                var stored = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
                if (stored != null) values = stored;
            }
            catch { }
        }

        public string Get(string key, string defaultValue)
        {
            string v;
            return values.TryGetValue(key, out v) ? v : defaultValue;
        }

        /// <summary>Switches: "1" is on, "0" off; any other value gives the default.</summary>
        public bool On(string key, bool defaultValue)
        {
            string v = Get(key, null);
            return v == "1" ? true : v == "0" ? false : defaultValue;
        }

        /// <summary>Stores and saves at once; true only when the value changed.</summary>
        public bool Set(string key, string value)
        {
            if (Get(key, null) == value) return false;
            values[key] = value;
            Save();
            return true;
        }

        public void Reset()
        {
            values.Clear();
            Save();
        }

        public string ToJson()
        {
            return new JavaScriptSerializer().Serialize(values);
        }

        void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, ToJson());
            }
            catch { }
        }
    }
}
