using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace TalviLor
{
    /// <summary>
    /// The program's settings, kept as JSON in its folder under the user's application data, with
    /// the folders for item files, thumbnails and ffmpeg beside them. The form saves the file itself.
    /// </summary>
    public class Settings
    {
        private static Settings _instance;

        public static Settings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Load();
                }

                return _instance;
            }
        }

        public static String AppDataPath
        {
            get { return CreatedFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalviLor")); }
        }

        public static String SettingsFilePath
        {
            get { return Path.Combine(AppDataPath, "settings.json"); }
        }

        public static String FFMpegPath
        {
            get { return Path.Combine(AppDataPath, "ffmpeg"); }
        }

        public static String FFMpegExePath
        {
            get { return Path.Combine(FFMpegPath, "ffmpeg.exe"); }
        }

        /// <summary>
        /// Sites the server supports; null until its list has arrived once.
        /// </summary>
        public List<String> SupportedDomains { get; set; }

        /// <summary>
        /// Where downloads go; null until the user has chosen a folder.
        /// </summary>
        public String DownloadsPath { get; set; }

        /// <summary>
        /// The server's base address, ending in "/"; none by default.
        /// </summary>
        public String ServerUrl { get; set; }

        [JsonIgnore]
        public String DownloadsInfoPath
        {
            get { return CreatedFolder(Path.Combine(AppDataPath, "DownloadsInfo")); }
        }

        [JsonIgnore]
        public String ThumbnailsPath
        {
            get { return CreatedFolder(Path.Combine(AppDataPath, "Thumbnails")); }
        }

        private static String CreatedFolder(String path)
        {
            Directory.CreateDirectory(path);

            return path;
        }

        private static Settings Load()
        {
            if (File.Exists(SettingsFilePath))
            {
                return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsFilePath)) ?? new Settings();
            }

            return new Settings();
        }
    }
}
