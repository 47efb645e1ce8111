namespace DownloadManager
{
    class OEMStrings
    {
        public const string DefaultCopyright = "Copyright © 2009 Fabrikam Systems A/S";
        public const string CompanyName = "Fabrikam Systems A/S";
        /// <summary>
        /// These two are static fields rather than const, so code can reassign them at run time;
        /// the const members are copied into referencing code when it is compiled, so changing one
        /// means rebuilding every caller.
        /// </summary>
        public static string RegistryLocation = "SOFTWARE\\VideoOS";
        /// <summary>
        /// The bracketed tokens stay as literal text here and are not expanded by this class.
        /// </summary>
        public static string DefaultProgramPath = "[ProgramFilesFolder]Fabrikam\\[ProductName]";

        /// <summary>
        /// Culture names are separated by single spaces; zh-CHS and zh-CHT are the older .NET
        /// neutral Chinese culture names.
        /// </summary>
        public const string Languages = "ar-SA cs-CZ da-DK de-DE en-US es-ES fr-FR it-IT ja-JP ko-KR nl-NL pl-PL ru-RU sv-SE tr-TR zh-CHS zh-CHT";

        // Product names
        public const string ProductName = "Fabrikam XProtect Download Manager";
        public const string RegisterProductName = "Fabrikam XProtect Download Register";
        public const string ProgramName = "Download Manager";
        public const string LibraryName = "SSCM.Interface";
        public const string LibraryRetriever = "SSCM.Interface.Retriever";
        public const string LibraryInterface = "SSCM.Interface";
        public const string StringLibrary = "SSCMStringLibrary";
        public const string PluginInstallHelper = "SSCMPluginInstallHelper";

        public const string ProgramMenuFolder = "DOWNLOADMANAGER_PROGRAM_NAME";

        // Mutex and event names
        public const string InterfaceMutexName = "SSCM.Interface.Mutex";
        public const string InterfaceEventName = "SSCM.Interface.Manager.Event";

        // Help filename
        public const string HelpFilename = "XPE65.chm";

        // Central API related
        public const string CentralAPINameSpace = "fabrikamSurveillance";
        public const string SatelliteVersion = "1.0.0.0";
    }
}
