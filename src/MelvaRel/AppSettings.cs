/*
 * Persists the user's preferences as JSON in settings.json under Program.DataDir. Load reads them
 * back or falls back to defaults, and Save writes every public property through a temporary file.
 * Both swallow every exception, so a bad or locked file never reaches the caller.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;

namespace MelvaRel
{
    internal sealed class AppSettings
    {
        public string Printer { get; set; }
        public bool Direct { get; set; }
        public bool Cut { get; set; }
        public bool KeepAwake { get; set; }
        public bool AutoStart { get; set; }
        public bool Configured { get; set; }
        public bool TrayHintShown { get; set; }
        public string LastUrl { get; set; }
        public string PrinterPage { get; set; }
        public string PrinterShop { get; set; }
        public double Zoom { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Maximized { get; set; }

        private static string FilePath { get { return Path.Combine(Program.DataDir, "settings.json"); } }

        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    AppSettings settings = new JavaScriptSerializer()
                        .Deserialize<AppSettings>(File.ReadAllText(FilePath));
                    if (settings != null) return settings;
                }
            }
            catch (Exception) { }
            // Reached when the file is missing, unparsable or deserializes to null; only these
            // three fields differ from their type defaults, so Printer stays null and Configured
            // false.
            return new AppSettings { KeepAwake = true, AutoStart = true, Zoom = 1.0 };
        }

        public void Save()
        {
            try
            {
                // Writing to a side file first means a failed write leaves the existing
                // settings.json untouched.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this));
                File.Copy(tmp, FilePath, true);
                File.Delete(tmp);
            }
            catch (Exception) { }
        }
    }
}
