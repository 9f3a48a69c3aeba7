/*
 * Collects the file names and directory locations the application uses: the config file in roaming
 * app data, logs under local app data, and the default data folder in the user's documents. Each
 * path is rebuilt from Environment's special folders on every access.
 */
using System;
using System.IO;

namespace Drarovia.Scatter {
    public static class PathConfig {
        public const string FavoritesLnkFileName = "Scatter.lnk";
        public const string DataDirectoryName = "Scatter";
        public const string MetadataPattern = ".scatter*";
        /// <summary>
        /// A two-level relative directory, placed under both the roaming and the local app data
        /// roots.
        /// </summary>
        private const string AppdataDirectoryName = @"Drarovia\Scatter";
        private const string LogDirectoryName = "log";
        private const string ConfigFileName = "config.xml";

        public static string ConfigFilePath {
            get { return Path.Combine(RoamingAppdataDirectoryPath, ConfigFileName); }
        }

        public static string DefaultDirectoryPath {
            // SpecialFolder.Personal is the user's documents folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), DataDirectoryName); }
        }

        public static string RoamingAppdataDirectoryPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppdataDirectoryName); }
        }

        public static string LocalAppdataDirectoryPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppdataDirectoryName); }
        }

        public static string LogDirectoryPath {
            get { return Path.Combine(LocalAppdataDirectoryPath, LogDirectoryName); }
        }
    }
}
