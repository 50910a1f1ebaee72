using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace EasyPDF
{
    /// <summary>
    /// The program's settings, kept per user in the file named by Properties.Resources.configFile, and
    /// its temp files, kept in a folder of this process under the user's temp folder.
    /// </summary>
    public class Configuration : INotifyPropertyChanged
    {
        private static readonly object instanceLock = new object();
        private static Configuration _instance;
        private static readonly string tempRoot = Path.Combine(Path.GetTempPath(), "PDFPlusPlus");

        private readonly string configPath;
        private readonly Dictionary<string, string> settings;

        public event PropertyChangedEventHandler PropertyChanged;

        public static string UIVersion { get; set; }

        private static readonly string ownTempFolder = Path.Combine(tempRoot, Process.GetCurrentProcess().Id.ToString());

        /// <summary>
        /// Each process has its own temp folder, so a run beside an open window never deletes the
        /// window's files. It is there whenever it is asked for.
        /// </summary>
        public static string appTempFolder
        {
            get
            {
                Directory.CreateDirectory(ownTempFolder);
                return ownTempFolder;
            }
        }

        public static Configuration Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (_instance == null)
                    {
                        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PDFPlusPlus");
                        _instance = new Configuration(Path.Combine(folder, PDFPlusPlus.Properties.Resources.configFile));
                    }
                    return _instance;
                }
            }
        }

        internal Configuration(string configPath)
        {
            this.configPath = configPath;
            settings = new Dictionary<string, string>();
            try
            {
                if (File.Exists(configPath))
                {
                    settings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(configPath)) ?? settings;
                }
            }
            catch (Exception)
            {
                // An unreadable file leaves the defaults in place.
            }
        }

        public bool ClearTempOnExit { get; set; } = true;

        public string CurrentUIVersion => UIVersion;

        public string LicenseKey
        {
            get
            {
                string key = getConfiguration("LicenseKey");
                return key.Length > 0 ? key : PDFPlusPlus.Properties.Resources.LicenseKey ?? "";
            }
        }

        public bool OCREnabled => getBool("OCREnabled");

        public bool RedactEnabled => getBool("RedactEnabled");

        public bool PermanentStamps
        {
            get => getBool("PermanentStamps");
            set => setConfigurations(nameof(PermanentStamps), value.ToString());
        }

        public string DefaultSecondline
        {
            get => getConfiguration(nameof(DefaultSecondline));
            set => setConfigurations(nameof(DefaultSecondline), value);
        }

        public IList<string> SecondLines
        {
            get => getList(nameof(SecondLines));
            set => setConfigurations(nameof(SecondLines), JsonConvert.SerializeObject(value));
        }

        public string DefaultAnnexline
        {
            get => getConfiguration(nameof(DefaultAnnexline));
            set => setConfigurations(nameof(DefaultAnnexline), value);
        }

        public List<string> AnnexLines
        {
            get => getList(nameof(AnnexLines));
            set => setConfigurations(nameof(AnnexLines), JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// The names of the stamp templates to choose from.
        /// </summary>
        public IList<string> Templates
        {
            get => getList(nameof(Templates));
            set => setConfigurations(nameof(Templates), JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// The stored value, or "" when the key was never set.
        /// </summary>
        public string getConfiguration(string key)
        {
            lock (settings)
            {
                return settings.TryGetValue(key, out string value) && value != null ? value : "";
            }
        }

        /// <summary>
        /// Stores the value and writes the settings file at once, so a new instance reads it.
        /// </summary>
        public void setConfigurations(string key, string value)
        {
            lock (settings)
            {
                settings[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));
                File.WriteAllText(configPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
        }

        internal bool getBool(string key)
        {
            return bool.TryParse(getConfiguration(key), out bool value) && value;
        }

        private List<string> getList(string key)
        {
            string json = getConfiguration(key);
            return json.Length > 0 ? JsonConvert.DeserializeObject<List<string>>(json) : new List<string>();
        }

        /// <summary>
        /// A new path in the temp folder; ext may be given with or without its dot, or be "" for none.
        /// </summary>
        public static string GetUniqTempFilename(string ext = "")
        {
            string name = Guid.NewGuid().ToString("N");
            if (!string.IsNullOrEmpty(ext))
            {
                name += ext.StartsWith(".") ? ext : "." + ext;
            }
            return Path.Combine(appTempFolder, name);
        }

        public static void DeleteTempFile(string filename)
        {
            try
            {
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception)
            {
                // A file still in use is left for the next clean-up.
            }
        }

        /// <summary>
        /// With onlyOwnFiles the temp folder of this process is deleted; without, also the folders
        /// left by processes that no longer run. Folders of running processes are never touched.
        /// </summary>
        public static void ClearTempFolder(bool onlyOwnFiles)
        {
            var folders = new List<string> { ownTempFolder };
            if (!onlyOwnFiles && Directory.Exists(tempRoot))
            {
                foreach (string folder in Directory.GetDirectories(tempRoot))
                {
                    if (!int.TryParse(Path.GetFileName(folder), out int pid) || !IsRunning(pid))
                    {
                        folders.Add(folder);
                    }
                }
            }
            foreach (string folder in folders)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (Exception)
                {
                    // Files still in use are left for the next clean-up.
                }
            }
        }

        private static bool IsRunning(int pid)
        {
            try
            {
                using (Process.GetProcessById(pid))
                {
                    return true;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
