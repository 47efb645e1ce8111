using System;
using System.Xml;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Threading;
using System.Text.RegularExpressions;

namespace DisplayStatus
{
	/// <summary>
	/// Singelton access class to configuration information
	/// </summary>
    internal class Config
    {
        private string path;
		private IniFile survPro2;
        private string productinfo = null;
        private FileSystemWatcher fileSystemWatcher;
		private DisplayStatus.ServerState.Server server;
        private string engineName = "127.0.0.1";

        internal static readonly Config Instance = new Config();

        /// <summary>
        /// Retries about once a second for up to 10 tries until SurvPro2.ini exists under the
        /// install path; if it never appears, ConfigAvailable stays false and the ini-backed
        /// properties must not be used.
        /// </summary>
        internal Config()
        {
            int retryCounter = 10; // seconds
            while (survPro2 == null && retryCounter > 0)
            {
                try
                {
                    path = ReadRegistryValue("InstallPath", OEMStrings.DefaultProgramPath);
                    if (File.Exists(path + "\\SurvPro2.ini"))
                    {
                        survPro2 = new IniFile(path + "\\SurvPro2.ini");
                        retryCounter = 0;

                        // Product version and name
                        string strProductinfo = survPro2.IniReadValue("System", "ProductInfo");
                        string[] arrayProductinfo = strProductinfo.Split(' ');
                        // A word such as "6.5," or "6.5a" (digit, dot, digit, then a non-digit)
                        // marks the version, and everything from that word on is dropped from the
                        // product name.
                        Regex r = new Regex(@"\d\.\d\D"); // valid characters after version name (no quote)
                        for (int i = 0; i < arrayProductinfo.Length; i++)
                        {
                            if (r.IsMatch(arrayProductinfo[i])) // reached version
                                break;
							// Words that occur inside the company name are left out of
							// ProductName. The test is a substring check, so short words like "o"
							// or "Video" are also removed.
							if (! "Contoso Video Ltd".Contains(arrayProductinfo[i]))
								productinfo += arrayProductinfo[i] + ' ';
                        }
                        // If the loop adds no words, productinfo is still null here and TrimEnd
                        // throws; the catch below then ends the loop, as the ini is read, so
                        // ProductName stays null.
                        productinfo = productinfo.TrimEnd(' ');
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        retryCounter--; // try many times as the product might not have been installed yet on end user system
                    }
                }
                catch (Exception)
                {  // ignore any exception - should never happen
                    Thread.Sleep(1000);
                    retryCounter--;
                }
            }
        }

        internal bool ConfigAvailable
        {
            get { return (path != null && survPro2 != null); }
        }

        private string ReadRegistryValue(string propertyName, string defaultValue)
        {
            string Value = defaultValue;
            try
            {
				// A missing key makes OpenSubKey return null, and the resulting exception is
				// swallowed so the default is returned. A key without the value, however, yields
				// null and not the default.
				RegistryKey SubKey = Registry.LocalMachine.OpenSubKey(OEMStrings.InstallRegistryLocation);
				Value = (string) SubKey.GetValue(propertyName);
				SubKey.Close();
            }
            catch (ArgumentException) // ignored - default will be used
            {
            }
            catch (Exception) // ignored - default will be used
            {
            }
            return Value;
		}


		/// <summary>
		/// Get install path of the product
		/// </summary>
        internal string Path
        {
            get { return path; }
        }

		/// <summary>
		/// Get if to monitor as service or session client
		/// </summary>
		internal bool MonitorAsService
		{
			get { return (survPro2.IniReadValue("General", "MonitorAsService")=="1"); }
		}
		/// <summary>
		/// Get port number that echange uses
		/// </summary>
        internal string CentralPort
        {
			get { return survPro2.IniReadValue("AMSettings", "ListenPort"); }
        }

		/// <summary>
		/// Get user name used when connecting to Central
		/// </summary>
        internal string CentralUser
        {
			get { return survPro2.IniReadValue("AMSettings", "UserName"); }
        }

		/// <summary>
		/// Get password used when connection to Central
		/// </summary>
        internal string CentralPassword
        {
			get { return survPro2.IniReadValue("AMSettings", "Password"); }
        }

		/// <summary>
		/// Get engine name from ImageServer that cameras had been assigned
		/// </summary>
        internal string EngineName
        {
			get 
			{
				try
				{
					XmlDocument xDoc = new XmlDocument();
					xDoc.Load(path + "\\ImageServer.ini");
					engineName = xDoc.SelectSingleNode("/config/engine/enginename").InnerText;
				}
				catch(Exception)
				{}
				return engineName; 
			}
        }

		/// <summary>
		/// Get path to log files
		/// </summary>
        internal string LogPath
        {
			get { return survPro2.IniReadValue("General", "LogPath"); }
        }

		/// <summary>
		/// Get install version of the product
		/// </summary>
        internal string Version
        {
			get { return survPro2.IniReadValue("System", "ProductInfo"); }
        }

		/// <summary>
		/// Get the install product name as known from registry and ini-file
		/// </summary>
        internal string ProductName
        {
            get { return productinfo; }
        }

		/// <summary>
		/// Get Copyright text from SurvPro2.ini - used in login
		/// </summary>
        internal string Copyright
        {
            get
            {
                string copyright = survPro2.IniReadValue("System", "CopyrightText");
                if (copyright == "")
                    return "Copyright © 2000-2008 Contoso Video Ltd";
                return copyright;
            }
        }

        internal string Helpfile
        {
            get
            {
                string helpfile = survPro2.IniReadValue("System", "Helpfile");
                if (helpfile == "")
                    return OEMStrings.HelpFilename;
                return helpfile;
            }
        }

		internal string Language
		{
			get { return ReadRegistryValue("Language", ""); }
		}

        /// <summary>
        /// If ImageServer.ini does not exist yet, only its creation is watched at first, and
        /// Changed handling starts after it appears. If it already exists, the name is pushed to
        /// the server once right away.
        /// </summary>
        internal void SetupToTrackEngineName(DisplayStatus.ServerState.Server server)
        {
            this.server = server;
            FileInfo ImageServerIni = new FileInfo(path + @"\ImageServer.ini");
            fileSystemWatcher = new FileSystemWatcher();
            fileSystemWatcher.IncludeSubdirectories = false;
            fileSystemWatcher.Path = ImageServerIni.DirectoryName;
            fileSystemWatcher.Filter = ImageServerIni.Name;
            if (!ImageServerIni.Exists)
            {
                fileSystemWatcher.Created += new FileSystemEventHandler(TargetFile_Created);
                fileSystemWatcher.EnableRaisingEvents = true;
            }
            else
            {
                TargetFile_Changed(null, null);
                StartMonitoring();
            }
        }

        public void StartMonitoring()
        {
            fileSystemWatcher.Changed += new FileSystemEventHandler(TargetFile_Changed);
            fileSystemWatcher.EnableRaisingEvents = true;
        }

        public void TargetFile_Created(Object source, FileSystemEventArgs e)
        {
            StartMonitoring();
        } // end TargetFile_Created

        public void TargetFile_Changed(Object source, FileSystemEventArgs e)
        {
            try
            {
                // Setting Server.EngineName raises NewServerStatusEvent, which can run on a
                // watcher thread; any exception, including a missing subscriber, is swallowed.
                server.EngineName = Instance.EngineName;
            } // try
            catch (Exception)
            {
            } // catch
        } // end TargetFile_Changed

    }
}
