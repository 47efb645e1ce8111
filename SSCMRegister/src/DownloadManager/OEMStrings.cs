/*
 * Constant and static strings for the download manager: product and program names, the assembly
 * names loaded by name, the names of a shared mutex and event, the help file, the registry
 * location and the default install path. Apart from the two static fields near the end, every
 * value is fixed at compile time.
 */
using System;

namespace DownloadManager
{
    class OEMStrings
    {
        public const string DefaultCopyright = "Copyright © 2009 Northwind";
        public const string CompanyName = "Northwind";
        /// <summary>
        /// Seventeen culture names in one string, separated by single spaces, so splitting on a
        /// space yields one culture name per entry.
        /// </summary>
        public const string Languages = "ar-SA cs-CZ da-DK de-DE en-US es-ES fr-FR it-IT ja-JP ko-KR nl-NL pl-PL ru-RU sv-SE tr-TR zh-CHS zh-CHT";

        public const string ProductName = "Northwind XProtect Download Manager";
        public const string RegisterProductName = "Northwind XProtect Download Register";

        public const string ProgramName = "Download Manager";

        public const string LibraryName = "SSCM.Interface";
        public const string LibraryRetriever = "SSCM.Interface.Retriever";
        /// <summary>
        /// Holds the same text as LibraryName.
        /// </summary>
        public const string LibraryInterface = "SSCM.Interface";
        // Path of DLL storing stringtools
        public const string StringLibrary = "SSCMStringLibrary";

        public const string PluginInstallHelper = "SSCMPluginInstallHelper";

        public const String ProgramMenuFolder = "DOWNLOADMANAGER_PROGRAM_NAME"; // Key name only 
        public const String InterfaceMutexName = "SSCM.Interface.Mutex";
        public const String InterfaceEventName = "SSCM.Interface.Manager.Event";
        public const string HelpFilename = "XPE65.chm";


        public const string CentralAPINameSpace = "milestoneSurveillance";

        /// <summary>
        /// Static rather than const, so it can be reassigned at run time, unlike the other members.
        /// </summary>
        public static string RegistryLocation = @"SOFTWARE\VideoOS";
        /// <summary>
        /// The bracketed names are left unexpanded here; they only become a real path where
        /// something substitutes them.
        /// </summary>
        public static string DefaultProgramPath = @"[ProgramFilesFolder]Northwind\[ProductName]";

        public const string SatelliteVersion = "1.0.0.0";
    }
}
