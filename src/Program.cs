using System;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;

namespace SetEnv
{
    class Program
    {
        enum SYSGEOCLASS : uint
        {
            GEOCLASS_NATION = 16,
            GEOCLASS_REGION = 14,
        }

        enum SYSGEOTYPE : uint
        {
            GEO_NATION = 1,
            GEO_LATITUDE = 2,
            GEO_LONGITUDE = 3,
            GEO_ISO2 = 4,
            GEO_ISO3 = 5,
            GEO_RFC1766 = 6,
            GEO_LCID = 7,
            GEO_FRIENDLYNAME = 8,
            GEO_OFFICIALNAME = 9,
            GEO_TIMEZONES = 10,
            GEO_OFFICIALLANGUAGES = 11,
        }

        [DllImport("kernel32")]
        public static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder returnValue, int size, string filePath);

        /// <summary>
        /// GetGeoInfo copies the requested property of a geographic location into lpGeoData, up to
        /// cchData characters, and returns the number of characters written, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetGeoInfo(int GeoId, SYSGEOTYPE GeoType,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder lpGeoData, int cchData, int language);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetUserGeoID(SYSGEOCLASS GeoClass);

        enum LANGID : ushort
        {
            NEUTRAL  = 0,     ///< Language Neutral
            en_US    = 1033,  ///< English - United States
        }

        static void Main(string[] args)
        {
            // With no arguments nothing is printed and no option runs.
            if (args.Length == 0)
            {
                return;
            }

            // The full command line still includes the executable name, unlike args, so it is
            // echoed only for logging.
            string commandLine = Environment.CommandLine;
            Console.WriteLine("Command         : " + commandLine);

            /* Remove Executable Name */
            string paramOption = String.Join(" ", args);
            paramOption = paramOption.Trim();
            Console.WriteLine("Set Environment : " + paramOption);

            // For "/E A=1,B=2 /P model=X" the pieces are "", "E A=1,B=2 " and "P model=X"; the
            // empty first piece matches no branch and is skipped. Because '/' is the separator,
            // option values are split wherever a '/' appears in them.
            foreach (string commandLineParam in paramOption.Split('/'))
            {
                // /E and /P need a space after the letter, so Substring(2) drops the letter and
                // that space, while /R below only drops its single letter.
                if (commandLineParam.StartsWith("E ", StringComparison.OrdinalIgnoreCase))
                {
                    SetEnvVarFromArgs(commandLineParam.Substring(2).Trim());
                }
                else if (commandLineParam.StartsWith("P ", StringComparison.OrdinalIgnoreCase))
                {
                    SetAllRegSysProp(commandLineParam.Substring(2).Trim());
                }
                else if (commandLineParam.StartsWith("U", StringComparison.OrdinalIgnoreCase))
                {
                    UpdateFiles();
                }
                else if (commandLineParam.StartsWith("R", StringComparison.OrdinalIgnoreCase))
                {
                    SetCustomRegInfo(commandLineParam.Substring(1).Trim());
                }
            }
        }

        /// <summary>
        /// Sets each comma-separated KEY=VALUE pair as an environment variable, for example
        /// "A=1,B=x=y" gives A="1" and B="x=y", since only the first '=' splits.
        /// </summary>
        static void SetEnvVarFromArgs(string commandLineParam)
        {
            foreach (string envlist in commandLineParam.Split(','))
            {
                try
                {
                    // A pair with no '=' gives -1 here, so Substring throws and the catch below
                    // skips just that pair.
                    int equalIndex = envlist.IndexOf('=');
                    string envKey = envlist.Substring(0, equalIndex);
                    string envValue = envlist.Substring(equalIndex + 1, envlist.Length - equalIndex - 1);

                    if (envKey.Length != 0 && envValue.Length != 0)
                    {
                        // The Machine target makes the value persist for new processes; the
                        // Process target makes it visible at once to this process.
                        Environment.SetEnvironmentVariable(envKey, envValue, EnvironmentVariableTarget.Machine);
                        Environment.SetEnvironmentVariable(envKey, envValue, EnvironmentVariableTarget.Process);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Writes one string value under Software\IXVEVO\path and Software\Velvito-Calmelix\path in
        /// HKEY_LOCAL_MACHINE, creating the keys when needed. The single try block means that one
        /// failing create or write stops the remaining writes for this call without reporting
        /// anything. Empty names or values are written as given.
        /// </summary>
        static void SetRegSysProp(string name, string value, string path = "System Properties")
        {
            try
            {
                RegistryKey ixvevoKey = null;
                RegistryKey ixvevoWowKey = null;
                RegistryKey velvitoKey = null;
                RegistryKey velvitoWowKey = null;

                ixvevoKey = Registry.LocalMachine.CreateSubKey(@"Software\IXVEVO\" + path);
                velvitoKey = Registry.LocalMachine.CreateSubKey(@"Software\Velvito-Calmelix\" + path);
                // The presence of this folder decides whether the WOW6432Node copies of both keys
                // are also written.
                if (Directory.Exists(@"C:\Program Files (x86)") == true)
                {
                    ixvevoWowKey = Registry.LocalMachine.CreateSubKey(@"Software\WOW6432Node\IXVEVO\" + path);
                    velvitoWowKey = Registry.LocalMachine.CreateSubKey(@"Software\WOW6432Node\Velvito-Calmelix\" + path);
                }

                if (ixvevoKey != null)
                {
                    ixvevoKey.SetValue(name, value);
                    ixvevoKey.Close();
                }
                if (velvitoKey != null)
                {
                    velvitoKey.SetValue(name, value);
                    velvitoKey.Close();
                }
                if (ixvevoWowKey != null)
                {
                    ixvevoWowKey.SetValue(name, value);
                    ixvevoWowKey.Close();
                }
                if (velvitoWowKey != null)
                {
                    velvitoWowKey.SetValue(name, value);
                    velvitoWowKey.Close();
                }
            }
            catch(Exception)
            {
            }
        }

        static void SetAllRegSysProp(string commandLineParam)
        {
            string strReg = "";
            foreach (string reglist in commandLineParam.Split(','))
            {
                try
                {
                    int equalIndex = reglist.IndexOf('=');
                    string strKey = reglist.Substring(0, equalIndex);
                    string strValue = reglist.Substring(equalIndex + 1, reglist.Length - equalIndex - 1);

                    if (strKey.Length != 0 && strValue.Length != 0)
                    {
                        SetRegSysProp(strKey, strValue);
                        // Backslashes are doubled before quotes are escaped, so the backslash
                        // added in front of each quote is not doubled again. A value C:\x becomes
                        // "C:\\x".
                        strReg = String.Format("{0},\"{1}\":\"{2}\"", strReg, strKey.Replace(@"\", @"\\").Replace("\"", "\\\""),
                            strValue.Replace(@"\", @"\\").Replace("\"", "\\\""));
                    }
                }
                catch (Exception)
                {
                }
            }

            // Each pair was appended with a leading comma, so Substring(1) drops the first one;
            // "k1=v1,k2=v2" gives {"SysProperties":{"k1":"v1","k2":"v2"}}, and no valid pairs give
            // {"SysProperties":{}}.
            strReg = @"{""SysProperties"":{" + (strReg.Length > 0 ? strReg.Substring(1) : "") + "}}";
            // The attribute is set on the util folder only, and assigning Hidden replaces any
            // other attributes it had.
            Directory.CreateDirectory(@"C:\System.sav\util").Attributes = FileAttributes.Hidden;
            // CreateText replaces any existing custom.json, so the file holds only this run's
            // pairs.
            StreamWriter sw = File.CreateText(@"C:\System.sav\util\custom.json");
            sw.Write(strReg);
            sw.Flush();
            sw.Close();

            // The language and country values are written after the JSON is saved, so they go to
            // the registry but not to custom.json.
            SetRegSysProp("language", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            StringBuilder sb = new StringBuilder(100);
            // The two-letter ISO code of the user's nation, such as "US", is lowercased to "us";
            // if GetGeoInfo writes nothing, an empty country value is stored.
            GetGeoInfo(GetUserGeoID(SYSGEOCLASS.GEOCLASS_NATION), SYSGEOTYPE.GEO_ISO2, sb, sb.Capacity, System.Globalization.CultureInfo.CurrentUICulture.LCID);
            SetRegSysProp("country", sb.ToString().ToLower());
        }

        static void SetCustomRegInfo(string commandLineParam)
        {
            string path = "";
            string[] paramValues;
            char[] splitchar = { '=' };

            foreach (string reglist in commandLineParam.Split(','))
            {
                try
                {
                    // The count of 2 keeps any further '=' inside the value; entries without '='
                    // yield one element and are skipped.
                    paramValues = reglist.Split(splitchar, 2);

                    if(paramValues.Length > 1)
                    {
                        string strKey = paramValues[0];
                        string strValue = paramValues[1];

                        if (strKey.Equals("@path", StringComparison.OrdinalIgnoreCase))
                        {
                            path = strValue;
                        }
                        else if (strKey.Length != 0 && strValue.Length != 0 && path.Length != 0)
                        {
                            SetRegSysProp(strKey, strValue, path);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        static void UpdateFiles()
        {
            // Tasks when the drive is detected
            //  \PersonalML\* file update 
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            // Files copied later overwrite earlier ones, so after reversal the first drive
            // GetDrives returns is copied last and wins on name clashes.
            Array.Reverse(allDrives);

            foreach (DriveInfo d in allDrives)
            {
                if (d.IsReady == true)
                {
                    if ((d.DriveType == DriveType.Fixed) || (d.DriveType == DriveType.Removable))
                    {
                        // For drive D: this gives D:\PersonalML; its contents go straight into
                        // C:\, not into a PersonalML folder there.
                        string strPath = d.RootDirectory.Root.ToString() + "PersonalML";
                        if (Directory.Exists(strPath))
                        {
                            CopyFolder(strPath, @"C:\");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively copies the contents of sourceFolder into targetFolder, so
        /// D:\PersonalML\a\b.txt lands at C:\a\b.txt. targetFolder must be non-empty.
        /// </summary>
        private static void CopyFolder(string sourceFolder, string targetFolder)
        {
            if (targetFolder[targetFolder.Length - 1] != Path.DirectorySeparatorChar)
            {
                targetFolder += Path.DirectorySeparatorChar;
            }

            if (!Directory.Exists(targetFolder))
            {
                Directory.CreateDirectory(targetFolder);
            }

            foreach (string file in Directory.GetFileSystemEntries(sourceFolder))
            {
                // Directory.Exists tells folders from files among the entries; folders recurse
                // into a subfolder of the same name.
                if (Directory.Exists(file))
                {
                    CopyFolder(file, targetFolder + Path.GetFileName(file));
                }
                else
                {
                    // Overwrite is true, so existing files in the target are replaced.
                    File.Copy(file, targetFolder + Path.GetFileName(file), true);
                }
            }
        }
    }
}
