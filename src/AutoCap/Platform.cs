/*
 * Works out where user profiles and the configuration file are stored and creates both folders.
 */
using System;
using System.IO;

namespace NORMETO.AutoCap {
    static class Platform {
        public static readonly string UserProfileFolder
            = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "AutoCap", "Profiles");

        /// <summary>
        /// Uses machine-wide application data, except on Unix, where it uses per-user application
        /// data.
        /// </summary>
        public static string ConfigFilePath {
            get {
                var root = Environment.SpecialFolder.CommonApplicationData;
                if (Environment.OSVersion.Platform == PlatformID.Unix) {
                    root = Environment.SpecialFolder.ApplicationData;
                }
                return Path.Combine(Environment.GetFolderPath(root),
                    "AutoCap", "AutoCapConfig.xml");
            }
        }

        /// <summary>
        /// CreateDirectory succeeds when the folder already exists, so repeated calls are harmless;
        /// any exception gives false.
        /// </summary>
        public static bool CreateProfileFolders() {
            try {
                Directory.CreateDirectory(UserProfileFolder);
                Directory.CreateDirectory(
                    Path.GetDirectoryName(ConfigFilePath));
                return true;
            } catch {
                // we only catch here to be quiet
                return false;
            }
        }

        public const string VersionExt = "(beta-web-20181210a)";
        /// <summary>
        /// Both parts are constants, so the compiler joins them into a single constant string.
        /// </summary>
        public const string VersionString = "AutoCap " +
            "1.0" + " " + VersionExt;

    }
}
