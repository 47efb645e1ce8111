using System;
using System.IO;
using Microsoft.Win32;
using DownloadManager;

namespace SSCM.Interface
{
    /// <summary>
    /// Hands out the interface of the Download Manager installed on this machine.
    /// </summary>
    public static class Factory
    {
        /// <summary>
        /// The install folder is InstallPath under HKEY_LOCAL_MACHINE\RegistryLocation\ProgramName, else
        /// DefaultProgramPath with its bracketed tokens substituted; null when that folder does not exist.
        /// </summary>
        public static ISSCM_1_0 Retrieve10Interface(string applicationName)
        {
            string installPath = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(OEMStrings.RegistryLocation + "\\" + OEMStrings.ProgramName))
            {
                if (key != null)
                    installPath = key.GetValue("InstallPath") as string;
            }
            if (string.IsNullOrEmpty(installPath))
            {
                string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                installPath = OEMStrings.DefaultProgramPath
                    .Replace("[ProgramFilesFolder]", programFiles == "" ? "" : programFiles.TrimEnd('\\', '/') + Path.DirectorySeparatorChar)
                    .Replace("[ProductName]", OEMStrings.ProductName);
            }
            if (!Directory.Exists(installPath))
                return null;
            return new SSCM_1_0(installPath, applicationName);
        }
    }
}
