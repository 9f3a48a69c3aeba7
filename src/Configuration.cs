using System;
using System.IO;
using System.Xml.Serialization;

namespace Drarovia.Scatter
{
    /// <summary>
    /// User settings, kept as XML in PathConfig.ConfigFilePath. Ages are in seconds and sizes in
    /// bytes; the defaults are choices that ControlPanel offers.
    /// </summary>
    public class Configuration
    {
        private const string TempDirectoryName = ".temp";

        public string Email { get; set; }
        public string KeyData { get; set; }
        public string VisibleAccountEmail { get; set; }
        public string DataDirectoryPath { get; set; } = PathConfig.DefaultDirectoryPath;
        public long MaxInboxAge { get; set; } = 60 * 60 * 24 * 31;
        public long MaxTrashAge { get; set; } = 60 * 60 * 24 * 7;
        public long MaxClipboardCaptureSize { get; set; } = 10000000;
        public bool CaptureClipboard { get; set; } = true;
        public bool ShowConnectNotifications { get; set; } = true;

        /// <summary>
        /// A dot folder inside the data folder, so captured files reach the store by a rename and
        /// the data folder watcher passes them over.
        /// </summary>
        [XmlIgnore]
        public string TempDirectoryPath
        {
            get { return Path.Combine(DataDirectoryPath, TempDirectoryName); }
        }

        public static Configuration Load()
        {
            try
            {
                if (File.Exists(PathConfig.ConfigFilePath))
                {
                    using (var stream = File.OpenRead(PathConfig.ConfigFilePath))
                    {
                        return (Configuration)new XmlSerializer(typeof(Configuration)).Deserialize(stream);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException("Failed to load configuration, using defaults", e);
            }
            return new Configuration();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathConfig.ConfigFilePath));
            using (var stream = File.Create(PathConfig.ConfigFilePath))
            {
                new XmlSerializer(typeof(Configuration)).Serialize(stream, this);
            }
        }
    }
}
