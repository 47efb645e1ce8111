/*
 * Tests for the rules behind the tray's jobs: Config.ProductName from the install's ini, LogFetch
 * tailing a file, LogForm picking and switching its daily log file, and how Server state drives
 * its cameras. ProductNameOf points the registry's InstallPath at a fresh folder with its own ini
 * and always sets it back to Helpers.Install, so later tests see the example install. Tail
 * collects the chunks one change of a LogFetch raises. NewServer records the server's events in a
 * list, so tests can check the last one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using DisplayStatus;
using DisplayStatus.ServerState;
using Microsoft.Win32;
using Xunit;

namespace Tests.DisplayStatus
{
    /// <summary>The rules the tray's jobs rest on: the product name, the log tail, the log window's file, the server state.</summary>
    [Collection("DisplayStatus")]
    public class RuleTests
    {
        /// <summary>Reads the product name from an ini that the install gets after iniDelay milliseconds.</summary>
        private static string ProductNameOf(string productInfo, int iniDelay = 0)
        {
            string folder = Path.Combine(Helpers.RunDir, "product" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The ini is written on a continuation after the delay. With no delay it is waited
            // for, so the file exists before Config reads; with a delay Config must find it later.
            System.Threading.Tasks.Task ini = System.Threading.Tasks.Task.Delay(iniDelay)
                .ContinueWith(t => File.WriteAllText(Path.Combine(folder, "SurvPro2.ini"), "[System]\nProductInfo=" + productInfo + "\n"));
            if (iniDelay == 0)
                ini.Wait();
            // CreateSubKey opens the key if it exists and creates it otherwise.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SurveillanceSystem");
            try
            {
                key.SetValue("InstallPath", folder);
                // A new Config is created, so it reads the InstallPath just set.
                return new Config().ProductName;
            }
            finally { key.SetValue("InstallPath", Helpers.Install); key.Close(); }
        }

        [Fact]
        public void ProductName_StopsAtTheVersion_AndDropsCompanyWords()
        {
            // The leading "Video" is dropped, and everything from "6.5" on is cut.
            Assert.Equal("Recorder Plus", ProductNameOf("Video Recorder Plus 6.5, build 7"));
            // A version word with nothing after the digits is not taken for a version.
            Assert.Equal("Recorder 6.5", ProductNameOf("Recorder 6.5"));
            // An ini that the installer writes a moment later is still found.
            Assert.Equal("Recorder Plus", ProductNameOf("Recorder Plus 6.5, build 7", 1500));
        }

        private static List<string> Tail(LogFetch fetch)
        {
            List<string> received = new List<string>();
            fetch.MoreData += (sender, data) => { received.Add(data); return true; };
            // Calls the change handler directly with null arguments, so the test does not wait for
            // a file watcher.
            fetch.TargetFile_Changed(null, null);
            return received;
        }

        [Fact]
        public void LogFetch_KeepsTheNewestBytes_CutsHashes_AndEndsLines()
        {
            string file = Path.Combine(Helpers.RunDir, "tail.log");
            File.WriteAllText(file, "0123456789abcdefghij");
            // The file holds 20 bytes and MaxBytes is 8, so only the last 8, "cdefghij", come
            // through.
            LogFetch fetch = new LogFetch(file) { MaxBytes = 8 };
            Assert.Equal(new[] { "cdefghij" }, Tail(fetch));
            File.AppendAllText(file, "XY");
            // After the append, only the 2 new bytes are delivered, not the whole tail again.
            Assert.Equal(new[] { "XY" }, Tail(fetch));
            // A truncated or rotated file is read from its start again.
            File.WriteAllText(file, "new");
            Assert.Equal(new[] { "new" }, Tail(fetch));

            File.WriteAllText(file, "# head\r\nmsg # cut\r\nnext");
            // A # at the start of a line is kept. A # later in a line cuts the rest of that line,
            // including the space before it.
            Assert.Equal(new[] { "# head\r\nmsg\r\nnext" }, Tail(new LogFetch(file)));

            File.WriteAllText(file, "unix\nmac\rend");
            // A lone \n passes through unchanged; a lone \r becomes \r\n.
            Assert.Equal(new[] { "unix\nmac\r\nend" }, Tail(new LogFetch(file)));
        }

        [Fact]
        public void LogForm_NamesTodaysFile_AndMovesOnAtTheDayChange()
        {
            using (LogForm form = new LogForm("RecordingServer"))
            {
                // The title is the install's Logs folder, the base name, today's date and ".log".
                Assert.Equal(Path.Combine(Helpers.Install, "Logs") + "\\RecordingServer" + Helpers.Today + ".log", form.Text);
                object before = Helpers.Field<TextBox>(form, "textBoxLog").Tag;
                // Backdating the stored date makes the next tick see a day change.
                typeof(LogForm).GetField("LogFileDate", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(form, "19990101");
                Helpers.Call(form, "timerDate_Tick", null, EventArgs.Empty);
                Assert.Equal(Helpers.Today, Helpers.Field<string>(form, "LogFileDate"));
                // After the tick the date is today and the text box's Tag holds a different
                // object.
                Assert.NotSame(before, Helpers.Field<TextBox>(form, "textBoxLog").Tag);
                Assert.True(Helpers.Field<Timer>(form, "timerDate").Enabled);
            }
        }

        private static Server NewServer(List<string> events)
        {
            Server server = new Server("127.0.0.1", "1", "u", "p");
            // Each handler records what it sees: server state, camera id and state, or "recheck".
            server.NewServerStatusEvent += s => { events.Add(s.ServerState); return true; };
            server.NewStatusEvent += c => { events.Add(c.Id + ":" + c.state); return true; };
            server.RecheckCameraListEvent += s => { events.Add("recheck"); return true; };
            return server;
        }

        [Fact]
        public void Server_NotResponding_DisablesCamerasAndStaysDown()
        {
            List<string> events = new List<string>();
            Server server = NewServer(events);
            server.CheckDefineItem("A", "Cam A", "CameraElement", Guid.NewGuid());
            server.StateChange("A", "Started");
            Camera camera = (Camera)server.cameras["A"];
            // Nonzero offline counters, so the test can show the server going down resets them.
            camera.offLineCount = 3;
            camera.offLineTicks = 99;
            camera.offLineTickStart = 5;

            server.ServerState = "Server Not Responding";

            Assert.Equal("Server Not Responding", server.ServerState);
            Assert.Equal("Disabled", camera.state);
            // Going down disables the camera, zeroes all three counters and raises a status event
            // for it last.
            Assert.Equal(0, camera.offLineCount + camera.offLineTicks + camera.offLineTickStart);
            Assert.Equal("A:Disabled", events[events.Count - 1]);
        }

        [Fact]
        public void Server_AnyStateReport_MakesItResponding()
        {
            List<string> events = new List<string>();
            Server server = NewServer(events);
            // Even a report for an id the server does not know marks it responding.
            server.StateChange("unknown", "Started");
            Assert.Equal("Server Responding", server.ServerState);
        }

        [Fact]
        public void Server_UpdateItemAvailableList_DropsMissingIds()
        {
            List<string> events = new List<string>();
            Server server = NewServer(events);
            server.CheckDefineItem("A", "Cam A", "CameraElement", Guid.NewGuid());
            server.CheckDefineItem("B", "Cam B", "CameraElement", Guid.NewGuid());
            // Only ids in the list survive, and a recheck event follows.
            server.UpdateItemAvailableList(new ArrayList { "B" });
            Assert.Equal(new[] { "B" }, new List<object>(server.cameras.Keys.Cast<object>()).ConvertAll(k => (string)k));
            Assert.Equal("recheck", events[events.Count - 1]);
        }
    }
}
