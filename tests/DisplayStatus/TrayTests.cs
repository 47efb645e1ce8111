/*
 * Tests the tray in two ways: in process through WithTray, and as the built DisplayStatus.exe run
 * in separate processes. WithTray marks the service as stopped and builds a SystemTray, then runs
 * the job. Afterwards it hides the icon, releases the status window's server and disposes each
 * child window that was opened before disposing the tray. The process tests cover a single running
 * instance, exiting without an ini or service, the start and stop switches, and leaving through
 * the tray menu, which uses trayer and xdotool on the X display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DisplayStatus;
using Xunit;

namespace Tests.DisplayStatus
{
    /// <summary>The tray's jobs, through SystemTray as Main builds it, and the program run as its users start it.</summary>
    [Collection("DisplayStatus")]
    public class TrayTests
    {
        internal static readonly string Exe = Path.Combine(Helpers.Top, "DisplayStatus/src/DisplayStatus/bin/Debug/net48/DisplayStatus.exe");

        internal static void WithTray(Action<SystemTray> job)
        {
            // The service's state is kept as text in this file; tests read "Running" or "Stopped"
            // back from it.
            File.WriteAllText(Helpers.ServiceFile, "Stopped");
            SystemTray tray = new SystemTray();
            try { job(tray); }
            finally
            {
                // The icon is hidden before disposal.
                Helpers.Field<NotifyIcon>(tray, "WSNotifyIcon").Visible = false;
                Helpers.ForgetServer(Helpers.Field<Form>(tray, "mStatus"));
                foreach (string window in new[] { "mRecLog", "mISLog", "mAbout", "mStatus" })
                    Helpers.Field<Form>(tray, window)?.Dispose();
                tray.Dispose();
            }
        }

        private static string IconText(SystemTray tray)
        {
            return Helpers.Field<NotifyIcon>(tray, "WSNotifyIcon").Text;
        }

        [Fact]
        public void Start_ShowsProductAndState_OnlyOnce_AndNotWithoutIniOrService()
        {
            WithTray(tray =>
            {
                // The icon text is the product name with the service state in brackets.
                Assert.Equal("Example Recorder (stopped)", IconText(tray));
                Assert.True(Helpers.Field<MenuItem>(tray, "mStart").Enabled);
                Assert.False(Helpers.Field<MenuItem>(tray, "mStop").Enabled);
            });

            Process first = Helpers.Start(Exe, "");
            try
            {
                Assert.True(Helpers.PumpUntil(() => SystemTray.InstanceExists()));
                // A second start must exit within 15 s while the first keeps running.
                Process second = Helpers.Start(Exe, "");
                Assert.True(second.WaitForExit(15000));
                Assert.False(first.HasExited);
            }
            finally { first.Kill(); first.WaitForExit(); }

            string emptyRegistry = Path.Combine(Helpers.RunDir, "no-registry");
            Directory.CreateDirectory(emptyRegistry);
            // MONO_REGISTRY_PATH points at an empty folder, so the program finds no install. It
            // must exit with code 0 and leave no instance.
            Process withoutIni = Helpers.Start(Exe, "", "MONO_REGISTRY_PATH", emptyRegistry);
            Assert.True(withoutIni.WaitForExit(30000));
            Assert.Equal(0, withoutIni.ExitCode);
            Assert.False(SystemTray.InstanceExists());

            // Without the service file the program must also exit with code 0. The file is
            // restored afterwards.
            File.Delete(Helpers.ServiceFile);
            try
            {
                Process withoutService = Helpers.Start(Exe, "");
                Assert.True(withoutService.WaitForExit(30000));
                Assert.Equal(0, withoutService.ExitCode);
            }
            finally { File.WriteAllText(Helpers.ServiceFile, "Stopped"); }
        }

        [Fact]
        public void StartAndStopService_FromMenuAndSwitches()
        {
            WithTray(tray =>
            {
                tray.StartService(null, null);
                // Polled, since the icon text follows the service state.
                Assert.True(Helpers.PumpUntil(() => IconText(tray) == "Example Recorder (running)"));
                Assert.Equal("Running", File.ReadAllText(Helpers.ServiceFile));
                Assert.False(Helpers.Field<MenuItem>(tray, "mStart").Enabled);
                Assert.True(Helpers.Field<MenuItem>(tray, "mStop").Enabled);

                tray.StopService(null, null);
                Assert.True(Helpers.PumpUntil(() => IconText(tray) == "Example Recorder (stopped)"));
                Assert.True(Helpers.Field<MenuItem>(tray, "mStart").Enabled);
            });

            // The switches change the service state and exit without leaving a tray running.
            Process start = Helpers.Start(Exe, "-startrecordingserver");
            Assert.True(start.WaitForExit(30000));
            Assert.Equal("Running", File.ReadAllText(Helpers.ServiceFile));
            Assert.False(SystemTray.InstanceExists());
            Process stop = Helpers.Start(Exe, "-stoprecordingserver");
            Assert.True(stop.WaitForExit(30000));
            Assert.Equal("Stopped", File.ReadAllText(Helpers.ServiceFile));
        }

        [Fact]
        public void OpenAdmin_StartsAdm_OrShowsWhyNot()
        {
            WithTray(tray =>
            {
                tray.StartAdmin(null, null);
                try
                {
                    // adm.exe counts as started once a window with that title exists; pkill ends
                    // it either way.
                    Assert.True(Helpers.PumpUntil(() => SystemTray.FindWindow(null, "Administrator (stand-in)") != 0));
                }
                finally { Helpers.Shell("pkill -f adm.exe"); }

                string adm = Path.Combine(Helpers.Install, "adm.exe");
                // With adm.exe moved away, StartAdmin must show exactly one message box with some
                // text. The file is moved back in finally.
                File.Move(adm, adm + ".away");
                try
                {
                    var shown = Helpers.CloseMessageBoxes(() => tray.StartAdmin(null, null));
                    Assert.Single(shown);
                    Assert.NotEmpty(shown[0]);
                }
                finally { File.Move(adm + ".away", adm); }
            });
        }

        [Fact]
        public void LogWindows_TailTodaysLogs()
        {
            // Today's recording server log is written before the tray starts, and a line is
            // appended later to check the window keeps tailing it.
            string recLog = Path.Combine(Helpers.Install, "Logs", "RecordingServer" + Helpers.Today + ".log");
            File.WriteAllText(recLog, "first line\r\n");
            WithTray(tray =>
            {
                tray.ShowRecLog(null, null);
                Form window = Helpers.Field<Form>(tray, "mRecLog");
                TextBox text = Helpers.Field<TextBox>(window, "textBoxLog");
                Assert.True(Helpers.PumpUntil(() => text.Text.Contains("first line")));
                File.AppendAllText(recLog, "second line\r\n");
                Assert.True(Helpers.PumpUntil(() => text.Text.Contains("second line")));

                tray.ShowISLog(null, null);
                // The ISLog window's title names today's ISLog file.
                Assert.EndsWith("ISLog_" + Helpers.Today + ".log", Helpers.Field<Form>(tray, "mISLog").Text);
            });
        }

        [Fact]
        public void About_ShowsVersionAndCopyrightFromIni()
        {
            WithTray(tray =>
            {
                tray.ShowAboutBox(null, null);
                Form about = Helpers.Field<Form>(tray, "mAbout");
                Assert.Equal("Recording Server Manager", about.Text);
                Assert.Equal("Example Recorder 6.5a (build 100)", Helpers.Field<Label>(about, "version").Text);
                Assert.Equal("Copyright (c) example install", Helpers.Field<Label>(about, "copyright").Text);
            });
        }

        [Fact]
        public void Exit_FromTheTrayMenu_EndsTheProcess()
        {
            // trayer provides a tray panel 40×30 pixels, 300 px from the top-left corner. That
            // puts the icon near x 315, y 15, where the right click goes.
            Process trayer = Process.Start("trayer", "--edge top --align left --distancefrom left --distance 300 --widthtype pixel --width 40 --heighttype pixel --height 30");
            Process program = Helpers.Start(Exe, "");
            try
            {
                Assert.True(Helpers.PumpUntil(() => SystemTray.InstanceExists()));
                // Gives the icon time to appear in the panel after the instance exists.
                System.Threading.Thread.Sleep(2000);
                Helpers.Shell("xdotool mousemove 315 15 click 3");
                string menu = "";
                Assert.True(Helpers.PumpUntil(() => (menu = Helpers.Shell("xdotool search --name 'Menu PopUp' getwindowgeometry --shell")) != ""));
                // Takes the X, Y and HEIGHT values, in that order, from xdotool's shell-style
                // geometry output.
                int[] place = menu.Split('\n').Where(l => l.StartsWith("X=") || l.StartsWith("Y=") || l.StartsWith("HEIGHT=")).Select(l => int.Parse(l.Split('=')[1])).ToArray();
                // Exit is the menu's last item.
                Helpers.Shell("xdotool mousemove " + (place[0] + 30) + " " + (place[1] + place[2] - 10) + " click 1");
                Assert.True(program.WaitForExit(15000));
            }
            finally
            {
                // Kills the program only if the menu click did not end it, then the panel.
                if (!program.HasExited) program.Kill();
                trayer.Kill();
            }
        }
    }
}
