using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace Drarovia.Scatter
{
    // See http://support.microsoft.com/kb/324061

    public class FileTypeApplications
    {
        /// <summary>
        /// Returns lower-cased exe name to full path for programs the user recently opened files of
        /// this extension with, looking each up first under App Paths and then in PATH. Unresolved
        /// programs are left out.
        /// </summary>
        public static IDictionary<string, string> GetRecommendedPrograms(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            string openWithListPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + extension + @"\OpenWithList";

            // recently used programs (list of exe paths ordered by most recently used order, eg. {"Adobe Reader 2013", "Word 2013"})
            List<string> mruList = new List<string>();

            using (var fileExtKey = Registry.CurrentUser.OpenSubKey(openWithListPath))
            {
                if (fileExtKey != null)
                {
                    // MRUList is a string of single-character value names ordered from most
                    // recent, for example "ba" means value "b" first, then value "a".
                    var mruListValue = fileExtKey.GetValue("MRUList") as string;
                    char curChar = '\0';

                    if (mruListValue != null)
                    {
                        // iterate the array indexes grabbing the char of each one
                        // and convert it into a char type.  then we pass that into
                        // the GetValue function of the Registry Key class
                        for (int i = 0; i < mruListValue.Length; i++)
                        {
                            curChar = mruListValue[i];
                            var mruEntry = fileExtKey.GetValue(curChar.ToString()) as string;
                            if (mruEntry != null)
                            {
                                mruList.Add(mruEntry);
                            }
                        }
                    }
                }
            }

            // Look up each program path from registry and return a dictionary appName=>appPath
            var retvalPaths = new Dictionary<string, string>();
            // Results go into a dictionary keyed by lower-case name, so the most-recent order of
            // MRUList is not kept.
            foreach (var mruItem in mruList)
            {
                bool installFound = false;

                // Search from App Paths (implemented for Scatter.exe). 
                // Supposed to work for regular programs as well
                if (!installFound)
                {
                    using (var appPathKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + mruItem))
                    {
                        if (appPathKey != null)
                        {
                            // The default value of the App Paths key holds the exe path, sometimes
                            // in quotes, which are stripped before the existence check.
                            var fullPath = appPathKey.GetValue("") as string; // ("Path" gave different path?!)
                            if (fullPath != null)
                            {
                                fullPath = fullPath.Trim();
                                if (fullPath.StartsWith("\"")) // remove double quotes
                                    fullPath = fullPath.Substring(1);
                                if (fullPath.EndsWith("\""))
                                    fullPath = fullPath.Substring(0, fullPath.Length - 1);
                                if (File.Exists(fullPath))
                                {
                                    retvalPaths[mruItem.ToLower()] = Path.GetFullPath(fullPath);
                                    installFound = true;
                                }
                            }
                        }
                    }
                }

                // Probably not necessary, but just in case, check in %PATH%
                if (!installFound)
                {
                    var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';');
                    foreach (var dir in paths)
                    {
                        var d = dir.Trim();
                        if (!string.IsNullOrEmpty(d))
                        {
                            var fullPath = Path.Combine(d, mruItem);
                            if (File.Exists(fullPath))
                            {
                                retvalPaths[mruItem.ToLower()] = Path.GetFullPath(fullPath);
                                installFound = true;
                                break;
                            }
                        }
                    }
                }
            }

            return retvalPaths;
        }
    }
}
