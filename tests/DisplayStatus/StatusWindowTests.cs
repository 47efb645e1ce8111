/*
 * Tests the status window that SystemTray opens against a running RecordingServer process,
 * watching its tree: server node colour and text, camera node colours, and the tooltip. Camera
 * statuses change by rewriting cameras.txt in the example install, and the server's name by
 * ImageServer.ini. WithServerAndTray saves both files first and writes them back after killing the
 * server, so each test starts from the same install. The static server field always holds the
 * latest process, so a test can kill and restart it and the cleanup still kills the right one.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DisplayStatus;
using Xunit;

namespace Tests.DisplayStatus
{
    /// <summary>The status window as SystemTray creates it, against the stand-in recording server.</summary>
    [Collection("DisplayStatus")]
    public class StatusWindowTests
    {
        internal static readonly string ServerExe = Path.Combine(Helpers.Top, "DisplayStatus/stubs/RecordingServer/bin/Debug/net48/RecordingServer.exe");

        private static Process StartServer(string password)
        {
            // The install's settings are copied to test.settings with the password replaced, so a
            // test can start the server with a wrong one.
            string settings = Path.Combine(Helpers.Install, "RecordingServer.settings");
            string used = Path.Combine(Helpers.Install, "test.settings");
            File.WriteAllText(used, File.ReadAllText(settings).Replace("password=secret", "password=" + password));
            Process started = Helpers.Start(ServerExe, "\"" + used + "\"");
            // Blocks until the server prints its first line of output.
            started.StandardOutput.ReadLine();
            return started;
        }

        private static void SetCamera(string id, string status)
        {
            string file = Path.Combine(Helpers.Install, "cameras.txt");
            // Rewrites field 2 of the line whose first field is the id; for example
            // "2;a;Enabled;b" becomes "2;a;Failed;b". Other lines stay unchanged.
            Write(file, string.Join("\n", File.ReadAllLines(file).Select(l => l.StartsWith(id + ";") ? string.Join(";", l.Split(';').Select((f, i) => i == 2 ? status : f)) : l)));
        }

        /// <summary>Writes a file that the program may be reading at that moment.</summary>
        private static void Write(string file, string text)
        {
            // Retries up to 20 times, 100 ms apart, while the file is in use. The 21st IOException
            // is not caught and fails the test.
            for (int attempt = 0; ; attempt++)
                try { File.WriteAllText(file, text); return; }
                catch (IOException) when (attempt < 20) { System.Threading.Thread.Sleep(100); }
        }

        /// <summary>Runs the job with the stand-in server started and a tray as Main builds it; puts the example install back after.</summary>
        private static void WithServerAndTray(Action<SystemTray> job)
        {
            string cameras = File.ReadAllText(Path.Combine(Helpers.Install, "cameras.txt"));
            string engine = File.ReadAllText(Path.Combine(Helpers.Install, "ImageServer.ini"));
            server = StartServer("secret");
            try { TrayTests.WithTray(job); }
            finally
            {
                server.Kill();
                File.WriteAllText(Path.Combine(Helpers.Install, "cameras.txt"), cameras);
                Write(Path.Combine(Helpers.Install, "ImageServer.ini"), engine);
            }
        }

        /// <summary>The stand-in server that runs now; a test may restart it.</summary>
        private static Process server;

        private static TreeNode Node(TreeView tree, string name)
        {
            // Camera nodes sit under the single server node. Returns null when there is no server
            // node yet or no camera has that text.
            return tree.Nodes.Count == 0 ? null : tree.Nodes[0].Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == name);
        }

        /// <summary>Waits until the window's server node is green and its cameras are listed.</summary>
        private static bool Connected(TreeView tree)
        {
            // Three is the number of cameras the example install lists.
            return Helpers.PumpUntil(() => tree.Nodes.Count == 1 && tree.Nodes[0].ForeColor == Color.Green && tree.Nodes[0].Nodes.Count == 3);
        }

        [Fact]
        public void StatusWindow_FollowsTheServer()
        {
            WithServerAndTray(tray =>
            {
                tray.ShowStatusForm(null, null);
                Form window = Helpers.Field<Form>(tray, "mStatus");
                TreeView tree = Helpers.Field<TreeView>(window, "treeView");
                Func<string, TreeNode> node = name => Node(tree, name);
                Func<string, Color, bool> coloured = (name, colour) => node(name) != null && node(name).ForeColor == colour;

                // Polls until the server node is green and Warehouse is red. Entrance and Parking
                // are then checked once.
                Assert.True(Helpers.PumpUntil(() => tree.Nodes.Count == 1 && tree.Nodes[0].ForeColor == Color.Green && coloured("Warehouse", Color.Red)));
                Assert.Equal("RECORDER1", tree.Nodes[0].Text);
                Assert.True(coloured("Entrance", Color.Green));
                Assert.True(coloured("Parking", Color.Gray));

                // Camera id 2 is the one the tree shows as Parking.
                SetCamera("2", "Failed");
                Assert.True(Helpers.PumpUntil(() => coloured("Parking", Color.Red)));

                Rectangle place = node("Parking").Bounds;
                // A pointer a few pixels inside Parking's bounds, fed to the window's mouse-move
                // handler.
                MouseEventArgs pointer = new MouseEventArgs(MouseButtons.None, 0, place.X + 5, place.Y + 3, 0);
                ToolTip tip = Helpers.Field<ToolTip>(window, "toolTip");
                // Repeats the move until the offline time appears in the tooltip.
                Assert.True(Helpers.PumpUntil(() =>
                {
                    Helpers.Call(window, "treeView_MouseMove", tree, pointer);
                    return tip.GetToolTip(tree).Contains("Offline: 00:00:");
                }));
                string text = tip.GetToolTip(tree);
                Assert.Contains("Resolution: 1280x720", text);
                Assert.Contains("Offline: 1 times", text);
                Helpers.Call(window, "treeView_MouseLeave", tree, EventArgs.Empty);

                string ini = Path.Combine(Helpers.Install, "ImageServer.ini");
                // Renaming the server in the ini must reach the tree's root text.
                Write(ini, File.ReadAllText(ini).Replace("RECORDER1", "RECORDER2"));
                Assert.True(Helpers.PumpUntil(() => tree.Nodes[0].Text == "RECORDER2"));

                server.Kill();
                // With the server gone, the root turns red and the camera nodes gray.
                Assert.True(Helpers.PumpUntil(() => tree.Nodes[0].ForeColor == Color.Red && coloured("Entrance", Color.Gray) && coloured("Parking", Color.Gray)));
                server = StartServer("wrong");
                // Waits six seconds with a wrong password; the root must still be red.
                Helpers.PumpUntil(() => false, 6000);
                Assert.Equal(Color.Red, tree.Nodes[0].ForeColor);
                server.Kill();
                server = StartServer("secret");
                Assert.True(Helpers.PumpUntil(() => tree.Nodes[0].ForeColor == Color.Green && coloured("Entrance", Color.Green)));

                // The close button only hides the window, so ShowStatusForm shows the same object
                // with its nodes intact.
                Helpers.Field<Button>(window, "ButtonClose").PerformClick();
                Assert.False(window.Visible);
                tray.ShowStatusForm(null, null);
                Assert.Same(window, Helpers.Field<Form>(tray, "mStatus"));
                Assert.True(window.Visible);
                Assert.Equal(3, tree.Nodes[0].Nodes.Count);
            });
        }

        [Fact]
        public void StatusWindow_ClosedAndDisposed_TheNextWindowStillFollowsTheServer()
        {
            WithServerAndTray(tray =>
            {
                tray.ShowStatusForm(null, null);
                Form closed = Helpers.Field<Form>(tray, "mStatus");
                Assert.True(Connected(Helpers.Field<TreeView>(closed, "treeView")));
                // Closing this way disposes the window, unlike the close button.
                closed.Close();
                Assert.True(closed.IsDisposed);

                // The disposed window's Server object keeps following the server: Parking's state
                // changes after the file edit.
                global::DisplayStatus.ServerState.Camera parking = Helpers.Field<global::DisplayStatus.ServerState.Server>(closed, "server").cameras.Values.Cast<global::DisplayStatus.ServerState.Camera>().Single(c => c.name == "Parking");
                string before = parking.state;
                SetCamera("2", "Failed");
                Assert.True(Helpers.PumpUntil(() => parking.state != before));

                tray.ShowStatusForm(null, null);
                Form window = Helpers.Field<Form>(tray, "mStatus");
                TreeView tree = Helpers.Field<TreeView>(window, "treeView");
                Assert.True(Connected(tree));
                // A new window must connect and show the change made while no window was open.
                Assert.True(Helpers.PumpUntil(() => Node(tree, "Parking").ForeColor == Color.Red));
                SetCamera("1", "Disabled");
                Assert.True(Helpers.PumpUntil(() => Node(tree, "Entrance").ForeColor == Color.Gray));
                // Releases the closed window's server, which the tray's cleanup no longer reaches.
                Helpers.ForgetServer(closed);
            });
        }
    }
}
