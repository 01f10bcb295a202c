/*
 * Keeps three preferences in settings\global.json, a path relative to the working directory. The
 * constructor and Save both create the folder if it is missing. Save writes the whole object as
 * JSON, and Load reads it back onto this same instance.
 */
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Web;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Drawing;

namespace ProjectTako
{
    public class Settings
    {
        public Point StartLocation { get; set; }
        public bool AutoSelect { get; set; }
        public int TransparencyLevel { get; set; }

        public Settings()
        {
            if (!Directory.Exists("settings"))
                Directory.CreateDirectory("settings");
        }

        public void Save()
        {
            if (!Directory.Exists("settings"))
                Directory.CreateDirectory("settings");

            string data = new JavaScriptSerializer().Serialize(this);
            // FileMode.Create truncates any existing file, so each save replaces the previous
            // contents completely.
            using (StreamWriter w = new StreamWriter(new FileStream(@"settings\global.json", FileMode.Create, FileAccess.Write, FileShare.Read)))
            {
                w.Write(data);
            }
        }

        public void Load()
        {
            try
            {
                string data = string.Empty;
                using (StreamReader r = new StreamReader(new FileStream(@"settings\global.json", FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    data = r.ReadToEnd();
                }
                // Deserialization produces a separate instance, so its values are copied onto this
                // object, which callers already hold.
                Settings loaded = new JavaScriptSerializer().Deserialize<Settings>(data);
                this.StartLocation = loaded.StartLocation;
                this.AutoSelect = loaded.AutoSelect;
                this.TransparencyLevel = loaded.TransparencyLevel;
            }
            catch
            {
                // Any failure, such as a missing file or malformed JSON, resets all three
                // properties to these defaults and leaves the file unchanged.
                this.StartLocation = new Point(0, 0);
                this.AutoSelect = false;
                this.TransparencyLevel = 100;
            }
        }
    }
}
