/*
 * Writes tagged messages: Info and Debug go to Trace listeners with a fixed prefix, while Error
 * shows a message box.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace DisplayStatus.Util
{
	public class Log
	{
		public Log()
		{
		}


        internal static void Info(string who, string what)
        {
            Trace.WriteLine("Info :" + who + " - " + what);
        }

        internal static void Error(string who, string what)
        {
            // Blocks the calling thread until the box is dismissed.
            MessageBox.Show("Error:" + who + " - " + what);
        }


        internal static void Debug(string who, string what)
        {
            Trace.WriteLine("Debug:" + who + " - " + what);
        }

	}
}
