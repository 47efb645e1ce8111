/*
 * Runs a hidden window whose only visible part is a notification-area icon that shows and controls
 * one Windows service. Main handles the start and stop flags first, then builds the tray only if
 * configuration is available and no window with the program's title exists. The constructor sets
 * the UI culture, loads both icons, builds the context menu and polls the service once before
 * starting the timer. Each tick then refreshes the service state, swaps icon and tooltip, and
 * enables Start or Stop. When a start or stop fails with an inner Win32 error, the program
 * relaunches itself elevated with a flag, and that copy performs the action and exits without a
 * tray.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Threading;
using System.Resources;
using System.Reflection;

namespace DisplayStatus
{
    public class SystemTray : System.Windows.Forms.Form
    {
        private NotifyIcon WSNotifyIcon;

        /// <summary>
        /// Owns the designer's notify icon and the service timer, so Dispose releases both and the
        /// timer stops with it.
        /// </summary>
        private IContainer components;
        /// <summary>
        /// Loaded in the constructor from embedded resources before InitializeNotifyIcon, which
        /// shows the stopped icon until the first status check.
        /// </summary>
        private Icon mDirIconStopped = null;
        private Icon mDirIconRunning = null;

        /// <summary>
        /// Install folder from configuration, always ending in a backslash so file names can be
        /// appended directly.
        /// </summary>
        private string mSurvDir;

        private System.Windows.Forms.Form mRecLog;
        private System.Windows.Forms.Form mISLog;
        private System.Windows.Forms.Form mStatus;
        private System.Windows.Forms.Form mAbout;
        /// <summary>
        /// Enabled only while the service is Stopped, and mStop only while it is Running; any other
        /// state, such as a pending one, disables both.
        /// </summary>
        private MenuItem mStart;
        private MenuItem mStop;

        private System.Windows.Forms.Timer serviceTimer;
        private ServiceController mSvc;

        /// <summary>
        /// Counts status checks; after more than 600 of them a full garbage collection is forced
        /// and the count restarts.
        /// </summary>
        private int seconds;
        
        /// <summary>
        /// Static so the static exception handler can read it; it stays null until the first
        /// SystemTray is constructed, hence the fallback caption there.
        /// </summary>
        protected static System.Resources.ResourceManager strings = null;

		// Used when trigger UAC
		private static readonly int ERROR_CANCELLED = 1223;

		/// <summary>
		/// Set by Main so the static exception handler can close the tray.
		/// </summary>
		private static SystemTray systemTray = null;
		[DllImport("user32.dll")]
		public static extern int SetWindowLong(IntPtr window, int index, int val);


		[DllImport("user32.dll")]
		public static extern int GetWindowLong(IntPtr window, int index);


		[DllImport("user32.dll")]
		public static extern int FindWindow(string className, string windowName);

		

		public SystemTray()
        {
            // Resource manager
            Assembly assembly = Assembly.GetExecutingAssembly();
            String namespaceName = this.GetType().Namespace;
            // The culture chosen below decides which localised strings this manager returns, since
            // GetString uses the current UI culture at each call.
            strings = new ResourceManager(namespaceName + ".Resources.Strings", assembly);

            try
            {
                string lang = Config.Instance.Language;
                // An empty or missing setting keeps the system UI culture; an unrecognised name
                // throws an ArgumentException-derived error, caught below, and leaves the culture
                // unchanged.
                if (!string.IsNullOrEmpty(lang))
                {
                    CultureInfo newCulture = new CultureInfo(lang);
                    Thread.CurrentThread.CurrentUICulture = newCulture;
                }
            }
            catch (ArgumentException)
            {
                // Just ignore bad lang settings
            }
            InitializeComponent();
            Hide();

            mDirIconStopped = new Icon(typeof(SystemTray).Assembly.GetManifestResourceStream("DisplayStatus.Resources.RecorderStopped.ico"));
            mDirIconRunning = new Icon(typeof(SystemTray).Assembly.GetManifestResourceStream("DisplayStatus.Resources.RecorderRunning.ico"));

            // Example: "D:\Rec" becomes "D:\Rec\", while "D:\Rec\" is kept as is, so StartAdmin
            // opens "D:\Rec\adm.exe".
            if (Config.Instance.Path.EndsWith("\\"))
                mSurvDir = Config.Instance.Path;
            else
                mSurvDir = Config.Instance.Path + "\\";
            
            // Must exist before UpdateServiceStatus below, which reads its state.
            mSvc = new ServiceController(OEMStrings.RecorderServerServiceName);

            InitializeNotifyIcon( );
            // Called once right away so the icon and menu match the service before the first timer
            // tick. If it closed the tray (the service cannot be queried), nothing more is set up.
            UpdateServiceStatus();
            if (IsDisposed)
                return;
            serviceTimer.Start();

            // Created hidden up front, so later requests only have to bring it into view.
            mStatus = new StatusForm();
            mStatus.Hide();

            // remove from alt-tabbing list
            RemoveFromAltTabList();
        }

        protected override void Dispose( bool disposing ) {
            if( disposing && (components != null) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Reads the designer layout from the form's own resource file. Zero opacity, no border, no
        /// control box and no taskbar entry keep the window itself out of sight. Only the timer's
        /// Tick is wired here.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.Resources.ResourceManager resources = new
              System.Resources.ResourceManager(typeof(SystemTray));
            this.WSNotifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.serviceTimer = new System.Windows.Forms.Timer(this.components);
            // 
            // wSNotifyIcon
            // 
            this.WSNotifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("WSNotifyIcon.Icon")));
            this.WSNotifyIcon.Text = resources.GetString("WSNotifyIcon.Text");
            this.WSNotifyIcon.Visible = ((bool)(resources.GetObject("WSNotifyIcon.Visible")));
            // 
            // serviceTimer
            // 
            this.serviceTimer.Tick += new System.EventHandler(this.serviceTimer_Tick);
            // 
            // SystemTray
            // 
            this.AccessibleDescription = resources.GetString("$this.AccessibleDescription");
            this.AccessibleName = resources.GetString("$this.AccessibleName");
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.AutoScaleBaseSize = ((System.Drawing.Size) (resources.GetObject("$this.AutoScaleBaseSize")));
            this.AutoScroll = ((bool) (resources.GetObject("$this.AutoScroll")));
            this.AutoScrollMargin = ((System.Drawing.Size) (resources.GetObject("$this.AutoScrollMargin")));
            this.AutoScrollMinSize = ((System.Drawing.Size) (resources.GetObject("$this.AutoScrollMinSize")));
            this.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = ((System.Drawing.Size) (resources.GetObject("$this.ClientSize")));
            this.ControlBox = false;
            this.Enabled = ((bool) (resources.GetObject("$this.Enabled")));
            this.Font = ((System.Drawing.Font) (resources.GetObject("$this.Font")));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            this.ImeMode = ((System.Windows.Forms.ImeMode) (resources.GetObject("$this.ImeMode")));
            this.Location = ((System.Drawing.Point) (resources.GetObject("$this.Location")));
            this.MaximizeBox = false;
            this.MaximumSize = ((System.Drawing.Size) (resources.GetObject("$this.MaximumSize")));
            this.MinimizeBox = false;
            this.MinimumSize = ((System.Drawing.Size) (resources.GetObject("$this.MinimumSize")));
            this.Name = "SystemTray";
            this.Opacity = 0;
            this.RightToLeft = ((System.Windows.Forms.RightToLeft) (resources.GetObject("$this.RightToLeft")));
            this.ShowInTaskbar = false;
            this.StartPosition = ((System.Windows.Forms.FormStartPosition) (resources.GetObject("$this.StartPosition")));
            this.Text = resources.GetString("$this.Text");
        }

		[STAThread]
		private static void Main()
		{
            // Registered first so that UI-thread exceptions raised while the tray runs are shown
            // and end the program.
            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);

			bool startTray = true;

			// The first entry is the executable path, which matches neither flag. Each flag found
			// makes one service call and suppresses the tray, so a run with either flag exits
			// after the call; HandleRecordingService launches its elevated copy this way.
			foreach (var arg in Environment.GetCommandLineArgs())
            {
                if (arg == "-startrecordingserver")
                {
					ServiceController sc = new ServiceController(OEMStrings.RecorderServerServiceName);
                    try
                    {
                        sc.Start();
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message, OEMStrings.ProgramName);
                    }
                    startTray = false;
                }
                if (arg == "-stoprecordingserver")
                {
					ServiceController sc = new ServiceController(OEMStrings.RecorderServerServiceName);
                    try
                    {
                        sc.Stop();
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message, OEMStrings.ProgramName);
                    }
                    startTray = false;
                }
            }

            // Without configuration neither the tray nor its single-instance check runs, though
            // any flags above have already been handled.
            if (Config.Instance.ConfigAvailable)
            {
                // InstanceExists looks for a top-level window titled with the program name, the
                // title given to each tray just below.
                if (startTray && !InstanceExists())
                {
                    systemTray = new SystemTray();
                    systemTray.Text = OEMStrings.ProgramName;
                    // A tray that closed itself while it was built (no service) has nothing to run.
                    if (!systemTray.IsDisposed)
                        Application.Run(systemTray);
                }
            }
		}

        /// <summary>
        /// Start and Stop menu handlers both route to HandleRecordingService; the icon changes only
        /// when the next status check sees the new state.
        /// </summary>
        public void StartService(object sender, EventArgs e)
        {
            HandleRecordingService(true);
        }

        public void StopService(object sender, EventArgs e)
        {
            HandleRecordingService(false);
        }


        /// <summary>
        /// Keeps a single log window. A closed one is disposed, so the next call builds a new one,
        /// while an open one is restored from minimised and brought forward.
        /// </summary>
        public void ShowRecLog(object sender, EventArgs e)
        {
            if (mRecLog == null || mRecLog.IsDisposed)
            {
                mRecLog = new LogForm("RecordingServer");
                mRecLog.Show();
            }
            else
            {
                if (mRecLog.WindowState == FormWindowState.Minimized)
                    mRecLog.WindowState = FormWindowState.Normal;
                mRecLog.Activate();
            }
        }

        /// <summary>
        /// Same single-window pattern as ShowRecLog, with its own field and the "ISLog_" argument.
        /// </summary>
        public void ShowISLog(object sender, EventArgs e)
        {
            if (mISLog == null || mISLog.IsDisposed)
            {
                mISLog = new LogForm("ISLog_");
                mISLog.Show();
            }
            else
            {
                if (mISLog.WindowState == FormWindowState.Minimized)
                    mISLog.WindowState = FormWindowState.Normal;
                mISLog.Activate();
            }
        }

        public void StartAdmin(object sender, EventArgs e)
        {
            try
            {
                Process.Start(mSurvDir + "adm.exe");
            }
            catch (Win32Exception we)
            {
                // Error 1223 arises when the elevation prompt is declined, so that case stays
                // silent and only other failures, such as a missing file, are shown.
                if (we.NativeErrorCode != ERROR_CANCELLED)
                {
                    MessageBox.Show(this, we.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        public void OpenHelp(object sender, EventArgs e)
        {
            try
            {
                Process.Start(mSurvDir + Config.Instance.Helpfile);
            }
            catch (Win32Exception we)
            {
                // A missing help file or one with no program to open it is reported, and the tray
                // stays.
                MessageBox.Show(this, we.Message, null, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        public void ShowAboutBox(object sender, EventArgs e)
        {
            // Reused while open; the title comes from the localised "NAME" string.
            if (mAbout == null || mAbout.IsDisposed)
            {
                mAbout = new AboutBox();
                mAbout.Text = strings.GetString("NAME");
                mAbout.Show();
            }
            else
            {
                mAbout.Activate();
            }
        }

        public void ShowStatusForm(object sender, EventArgs e)
        {
            if (mStatus == null || mStatus.IsDisposed)
            {
                mStatus = new StatusForm();
                mStatus.Show();
            }
            else
            {
                if (mStatus.WindowState == FormWindowState.Minimized)
                    mStatus.WindowState = FormWindowState.Normal;
                mStatus.Activate();
                // Show after Activate is needed for the copy created hidden in the constructor,
                // which Activate alone does not bring into view.
                mStatus.Show();
            }
         }

        public void ExitControlForm(object sender, EventArgs e)
        {
			// Closes the two shared session singletons first. Hiding the icon before Close keeps
			// it from lingering in the notification area; the exception handler and a failed
			// status check also exit through here.
			VideoOS.CentralSession.ServerController.Instance.close();
			VideoOS.CentralSession.PacketHandler.Instance.close();
			WSNotifyIcon.Visible = false;
            Close();
        }


        private void InitializeNotifyIcon()
        {
            WSNotifyIcon = new NotifyIcon();

            WSNotifyIcon.Icon = mDirIconStopped;
            WSNotifyIcon.Text = Config.Instance.ProductName + " " + strings.GetString("NOTIFYTEXTSTOPPED");
            WSNotifyIcon.Visible = true;

            // Thirteen slots filled in order: Start, Stop, separator, admin, separator, status,
            // two logs, separator, help, about, separator, exit.
            MenuItem[] items = new MenuItem[13];
            int idx = 0;

            mStart = new MenuItem(strings.GetString("STARTSERVICE"), new EventHandler(this.StartService));
            mStop = new MenuItem(strings.GetString("STOPSERVICE"), new EventHandler(this.StopService));

            items[idx++] = mStart;
            items[idx++] = mStop;
            items[idx++] = new MenuItem("-");
            items[idx++] = new MenuItem(strings.GetString("OPENADMIN"), new EventHandler(this.StartAdmin));
            items[idx++] = new MenuItem("-");
            // Stored and marked default before idx advances, so the status entry is shown bold and
            // matches the double-click action.
            items[idx] = new MenuItem(strings.GetString("SHOWSTATUS"), new EventHandler(this.ShowStatusForm));
            items[idx++].DefaultItem = true;
            items[idx++] = new MenuItem(strings.GetString("SHOWMONITORLOG"), new EventHandler(this.ShowRecLog));
            items[idx++] = new MenuItem(strings.GetString("SHOWISLOG"), new EventHandler(this.ShowISLog));
            items[idx++] = new MenuItem("-");
            items[idx++] = new MenuItem(strings.GetString("OPENHELP"), new EventHandler(this.OpenHelp));
            items[idx++] = new MenuItem(strings.GetString("ABOUT"), new EventHandler(this.ShowAboutBox));
            items[idx++] = new MenuItem("-");
            // The last slot, index 12, so idx is not advanced.
            items[idx] = new MenuItem(strings.GetString("EXIT"), new EventHandler(this.ExitControlForm));

            ContextMenu menu = new ContextMenu(items);
            WSNotifyIcon.ContextMenu = menu;

            WSNotifyIcon.DoubleClick += new EventHandler(this.WSNotifyIcon_DoubleClick);
        }

        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {        
            // strings is null if the error arrives before the first tray is constructed.
            string caption = strings != null ? strings.GetString("NAME") : OEMStrings.ProgramName;

            MessageBox.Show("Application error:" + e.Exception.Message + "\r\n" + e.Exception.StackTrace, caption);
            // Closes the tray through the same path as the Exit menu entry, then ends the message
            // loop.
            systemTray.ExitControlForm(null, null);
            Application.Exit();
        }

        /// <summary>
        /// Tries the call directly. ServiceController wraps Win32 failures in an
        /// InvalidOperationException, so an inner Win32Exception triggers the fallback: relaunching
        /// this executable with the "runas" verb, which asks for elevation, and the flag Main acts
        /// on.
        /// </summary>
        private void HandleRecordingService(bool bStart)
        {
            try
            {
                if (bStart)
                {
                    mSvc.Start();
                }
                else
                {
                    mSvc.Stop();
                }
            }
            catch (Exception exc)
            {
                // Failures other than an inner Win32Exception show the innermost available message
                // under the localised program name.
                if (exc.InnerException != null)
                {
                    if (exc.InnerException is Win32Exception)
                    {
                        Process process = new Process();
                        process.StartInfo.FileName = Application.ExecutablePath;
                        process.StartInfo.Verb = "runas";
                        if (bStart)
                        {
                            process.StartInfo.Arguments = "-startrecordingserver";
                        }
                        else
                        {
                            process.StartInfo.Arguments = "-stoprecordingserver";
                        }
                        try
                        {
                            // If the elevated copy cannot start, a declined prompt included, its
                            // message is shown and nothing is retried.
                            process.Start();
                        }
						catch (Exception eRS)
						{
							if (eRS.InnerException != null)
								MessageBox.Show(eRS.InnerException.Message, strings.GetString("NAME"));
							else
								MessageBox.Show(eRS.Message, strings.GetString("NAME"));
						}
                    }
                    else
                    {
                        MessageBox.Show(exc.InnerException.Message, strings.GetString("NAME"));
                    }
                }
                else
                {
                    MessageBox.Show(exc.Message, strings.GetString("NAME"));
                }
            }
        }

        private void serviceTimer_Tick(object sender, System.EventArgs e)
        {
            UpdateServiceStatus();
        }

        private void UpdateServiceStatus()
        {
            try
            {
                // Refresh discards the cached status, so Status reflects the service as it is now.
                mSvc.Refresh();

                mStart.Enabled = (mSvc.Status == ServiceControllerStatus.Stopped);
                mStop.Enabled = (mSvc.Status == ServiceControllerStatus.Running);

                // mStop is enabled only for Running, so only then do the icon and tooltip show
                // running; pending states show stopped.
                if (mStop.Enabled)
                {
                    WSNotifyIcon.Icon = mDirIconRunning;
                    WSNotifyIcon.Text = Config.Instance.ProductName + " " + strings.GetString("NOTIFYTEXTRUNNING");
                }
                else
                {
                    WSNotifyIcon.Icon = mDirIconStopped;
                    WSNotifyIcon.Text = Config.Instance.ProductName + " " + strings.GetString("NOTIFYTEXTSTOPPED");
                }
                seconds++;
                // Example: the constructor's call plus 600 ticks leaves seconds at 601, which
                // passes the test, forces a collection and restarts the count at zero.
                if (seconds > 10 * 60)
                {
                    GC.Collect();
                    seconds = 0;
                }
            }
            catch (Exception)
            {
                // Any failure to query or update the service ends the program through the Exit
                // path.
                ExitControlForm(null, null);
            }
        }
        
        private void WSNotifyIcon_DoubleClick(object sender, System.EventArgs e)
        {
            ShowStatusForm(sender, e);
        }


        private void RemoveFromAltTabList()
        {
            int windowStyle = GetWindowLong(this.Handle, -20);
            // ORs bit 0x80 into the value read at index -20 and writes it back, so the other style
            // bits are kept.
            SetWindowLong(this.Handle, -20, windowStyle | 0x80);
        }

        //Checks if any instance of this processes other than this one exists on the machine
        public static bool InstanceExists()
        {
			int hWnd;
			// FindWindow returns zero when no top-level window has this exact title; the window
			// class is not checked.
			hWnd = FindWindow(null, OEMStrings.ProgramName);
			return hWnd != 0;
        }

    }
}
