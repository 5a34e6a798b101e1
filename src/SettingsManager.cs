/*
 * Keeps the user's favourites, saved credentials, scan results, host names and UI choices in one
 * AppSettings object, written as XML under the roaming per-user AppData folder. Load and Save each
 * build an XmlSerializer and read or overwrite the whole file. Every list property is created on
 * first read, so code using a loaded or new AppSettings never sees a null list.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace LanShareScanner
{
    [Serializable]
    public class CredentialEntry
    {
        public string Host { get; set; }
        public string Username { get; set; }
        public string EncryptedPassword { get; set; }
    }

    [Serializable]
    public class ScanResultEntry
    {
        public string IP { get; set; }
        private List<string> _shares;
        /// <summary>
        /// Returns a new empty list when the backing field is null, whether it was never set, set
        /// to null or missing from the XML.
        /// </summary>
        public List<string> Shares { get { return _shares ?? (_shares = new List<string>()); } set { _shares = value; } }
    }

    [Serializable]
    public class HostnameEntry
    {
        public string IP { get; set; }
        public string Hostname { get; set; }
        public long Ms { get; set; }
    }

    /// <summary>
    /// The serialized root object. XmlSerializer needs its public parameterless constructor and
    /// public read/write properties. The private backing fields are not written directly, only
    /// through the properties.
    /// </summary>
    [Serializable]
    public class AppSettings
    {
        private List<string> _favorites;
        private List<CredentialEntry> _credentials;
        private List<ScanResultEntry> _savedResults;
        private List<HostnameEntry> _savedHostnames;

        public List<string> Favorites { get { return _favorites ?? (_favorites = new List<string>()); } set { _favorites = value; } }
        public List<CredentialEntry> Credentials { get { return _credentials ?? (_credentials = new List<CredentialEntry>()); } set { _credentials = value; } }
        public List<ScanResultEntry> SavedResults { get { return _savedResults ?? (_savedResults = new List<ScanResultEntry>()); } set { _savedResults = value; } }
        public List<HostnameEntry> SavedHostnames { get { return _savedHostnames ?? (_savedHostnames = new List<HostnameEntry>()); } set { _savedHostnames = value; } }
        /// <summary>
        /// When absent from the file, DefaultStartTab is 0 and LastSubnet is null.
        /// </summary>
        public int DefaultStartTab { get; set; }
        public string LastSubnet { get; set; }
    }

    public static class SettingsManager
    {
        /// <summary>
        /// The path is resolved once, when the type is first used, and is shared by Load and Save.
        /// </summary>
        private static string SettingsPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "LanShareScanner", "settings.xml");

        /// <summary>
        /// Any failure, including a missing file, malformed XML or an IO error, returns default
        /// settings with empty lists. The directory is created as a side effect. A file that is there
        /// but can't be read is first copied to settings.xml.bak, so the next Save does not destroy it.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                string dir = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // A missing file takes this early return, so no backup is attempted.
                if (!File.Exists(SettingsPath)) return new AppSettings();

                var serializer = new XmlSerializer(typeof(AppSettings));
                using (var fs = new FileStream(SettingsPath, FileMode.Open))
                    return (AppSettings)serializer.Deserialize(fs);
            }
            catch
            {
                // The inner catch keeps a failed copy from escaping Load. Overwrite is true, so
                // only the most recent unreadable file is kept as the backup.
                try { if (File.Exists(SettingsPath)) File.Copy(SettingsPath, SettingsPath + ".bak", true); } catch { }
                return new AppSettings();
            }
        }

        /// <summary>
        /// An error is shown in a message box, so the user learns that the settings were not written.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            try
            {
                string dir = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var serializer = new XmlSerializer(typeof(AppSettings));
                // FileMode.Create truncates an existing file, so each save replaces the whole
                // previous content.
                using (var fs = new FileStream(SettingsPath, FileMode.Create))
                    serializer.Serialize(fs, settings);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("设置保存失败：" + ex.Message, "错误",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
