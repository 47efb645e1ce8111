namespace DisplayStatus
{
	/// <summary>
	/// OEM strings
	/// </summary>
	internal class OEMStrings
	{
		/// default
		public const string DefaultCopyright = "Copyright © 2000-2008 Northwind Video Ltd";
		/// company name
		public const string CompanyName = "Northwind Video Ltd";
		/// product name
		public const string ProductName = "XProtect Recording Server Manager";
		/// program name
		public const string ProgramName = "Recording Server Manager";
		/// recorder service name
		public const string RecorderServerServiceName = "Milestone Recording Server";
		/// Help file name
		public const string HelpFilename = "XPE65.chm";
		/// <summary>
		/// Static fields, not constants, so these two can be reassigned at run time.
		/// </summary>
		public static string InstallRegistryLocation = @"SOFTWARE\SurveillanceSystem";
		public static string DefaultProgramPath = @"C:\Program Files\Milestone\Milestone Surveillance";
		/// <summary>
		/// Const values are copied into referencing assemblies; changing one needs those rebuilt.
		/// </summary>
		public const string CentralAPINameSpace = "milestoneSurveillance";
		/// version
		public const string SatelliteVersion = "6.5.0.23911";
	}
}
