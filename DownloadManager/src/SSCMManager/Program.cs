/*
 * Entry point that sets up WinForms rendering, asks Factory for the 1.0 interface and opens the
 * manager through it, showing any failure's description in an error box titled with ProductName.
 */
using System;
using System.Windows.Forms;
using SSCM.Interface;
using DownloadManager;

namespace SSCMManager
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // If no interface comes back, Main ends without showing anything.
            ISSCM_1_0 sscmInterface = Factory.Retrieve10Interface("");
            if (sscmInterface != null)
            {
                ISSCMResult1_0 managerResult = sscmInterface.ShowManager();
                if (managerResult.Success == false)
                {
                    MessageBox.Show(managerResult.ErrorDescription, OEMStrings.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
