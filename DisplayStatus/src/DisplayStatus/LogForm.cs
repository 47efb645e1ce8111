/*
 * Shows the current day's log of one application in a read-only text box. The constructor builds
 * the file name from the configured log path, the application name and today's date. It hands that
 * name to a LogFetch kept in the text box's Tag, and new text arrives through MoreData. A
 * ten-second timer checks the date and, when the day changes, swaps the LogFetch for one on the
 * new day's file.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

namespace DisplayStatus
{
    public class LogForm : System.Windows.Forms.Form
    {
        #region Private members

        private System.ComponentModel.IContainer components;
        private string LogFileName = "";
        private string LogFileDate = "";
        private string mApplication;
        /// <summary>
        /// Upper bound on characters kept in the text box; older text is cut from the front.
        /// </summary>
        private int maxChars = 25000;
        private System.Windows.Forms.Timer timerDate;
        private System.Windows.Forms.TextBox textBoxLog;

        #endregion Private members

        #region Public members

		public LogForm(string Application)
		{
            InitializeComponent();
            mApplication = Application;
            LogFileDate = today();
            BuildLogFileNames();
            CheckLogView();
            timerDate.Start();
		}

        #endregion Public members

        #region Private methods

        private void BuildLogFileNames()
        {
            // A backslash is added only when LogPath lacks one at its end, so the name is the
            // path, the application, the date digits and .log with a single separator.
            if (Config.Instance.LogPath.EndsWith(@"\"))
                LogFileName = Config.Instance.LogPath + mApplication + LogFileDate + ".log";
            else
                LogFileName = Config.Instance.LogPath + @"\" + mApplication + LogFileDate + ".log";
            this.Text = LogFileName;
        }

        private string today()
        {
            // Year followed by two-digit month and day, so the string changes exactly when the day
            // does.
            return "" + DateTime.Now.Date.Year + TwoDig(DateTime.Now.Date.Month) + TwoDig(DateTime.Now.Date.Day);
        }

        private string TwoDig(int n)
        {
            // Pads to two digits: 7 gives 07, while 12 stays 12.
            if (n < 10)
                return "0" + n;
            return "" + n;
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DisplayStatus.LogForm));
            this.timerDate = new System.Windows.Forms.Timer(this.components);
            this.textBoxLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // timerDate
            // 
            this.timerDate.Enabled = true;
            this.timerDate.Interval = 10000;
            this.timerDate.Tick += new System.EventHandler(this.timerDate_Tick);
            // 
            // textBoxLog
            // 
            resources.ApplyResources(this.textBoxLog, "textBoxLog");
            this.textBoxLog.Name = "textBoxLog";
            this.textBoxLog.ReadOnly = true;
            // 
            // LogForm
            // 
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.textBoxLog);
            this.Name = "LogForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
		#endregion

        private void timerDate_Tick(object sender, System.EventArgs e)
        {
            if (today() != LogFileDate)
            {
                // The old LogFetch is stopped and Tag cleared first; otherwise CheckLogView would
                // keep watching the previous day's file. StopLogCheck also disables the timer,
                // which Start below turns back on.
                StopLogCheck();
                LogFileDate = today();
                BuildLogFileNames();
                CheckLogView();
                timerDate.Start();
            }
        }

        private void CheckLogView()
        {
            // A null Tag means no LogFetch is running, which keeps a single watcher per form.
            if (textBoxLog.Tag == null)
            {
                LogFetch logFetch = new LogFetch(LogFileName);
                textBoxLog.Tag = logFetch;
                logFetch.MoreData += new LogFetch.MoreDataHandler(MoreData);
                logFetch.Start();
            }
            this.ResumeLayout();
        }

        private void StopLogCheck()
        {
            if (textBoxLog.Tag != null)
            {
                LogFetch logFetch = (LogFetch)textBoxLog.Tag;
                logFetch.Stop();
                textBoxLog.Tag = null;
            }
            timerDate.Enabled = false;
        }

        delegate bool MoreDataEvent(object logFetch, string newData);

        private bool MoreData(object logFetch, string newData)
        {
            // LogFetch raises this on a watcher thread, so the call is posted to the UI thread and
            // returns at once.
            if (this.InvokeRequired)
            {
                MoreDataEvent method = new MoreDataEvent(MoreData);
                this.BeginInvoke(method, new object[] { logFetch, newData });
                return true;
            }

            try
            {
                // Keeps the box at most maxChars long. With 24000 characters shown and 3000 new,
                // the first 2000 shown characters are removed before appending, leaving 25000.
                if (newData.Length > maxChars)
                    newData = newData.Remove(0, newData.Length - maxChars);
                int l = textBoxLog.Text.Length + newData.Length;
                if (l > maxChars)
                    textBoxLog.Text = textBoxLog.Text.Remove(0, l - maxChars);
                textBoxLog.AppendText(newData);
            } // try
            catch (Exception)
            {
            } // catch
            return true;
        } // end of MoreData

        #endregion Private methods

    } // end LogForm
} // end DisplayStatus
