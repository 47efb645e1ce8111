using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The DisplayStatus tests share the protocol threads; after the last of them they end as Exit ends them.</summary>
    [Xunit.CollectionDefinition("DisplayStatus")]
    public class DisplayStatusCollection : Xunit.ICollectionFixture<ProtocolThreads> { }

    public class ProtocolThreads : IDisposable
    {
        public void Dispose()
        {
            VideoOS.CentralSession.ServerController.Instance.close();
        }
    }
}

namespace Tests
{
    /// <summary>What the tests share: the run folder that env.sh lays out, the message loop, private fields, processes.</summary>
    internal static class Helpers
    {
        internal static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        internal static readonly string Install = Environment.GetEnvironmentVariable("INSTALL");
        internal static readonly string RunDir = Environment.GetEnvironmentVariable("RUN_DIR");
        internal static readonly string ServiceFile = Path.Combine(Environment.GetEnvironmentVariable("SERVICE_STATE_DIR"), Environment.GetEnvironmentVariable("SERVICE_NAME"));

        /// <summary>Runs the message loop until the condition holds or the time is up.</summary>
        internal static bool PumpUntil(Func<bool> condition, int milliseconds = 15000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>Runs the action, closing each message box it shows; returns their texts.</summary>
        internal static List<string> CloseMessageBoxes(Action action)
        {
            List<string> texts = new List<string>();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                {
                    texts.Add(Field<string>(form, "msgbox_text"));
                    form.Close();
                }
            };
            timer.Start();
            try { action(); }
            finally { timer.Stop(); timer.Dispose(); }
            return texts;
        }

        internal static T Field<T>(object target, string name)
        {
            Type type = target as Type ?? target.GetType();
            FieldInfo field = null;
            for (; field == null && type != null; type = type.BaseType)
                field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return (T)field.GetValue(target is Type ? null : target);
        }

        internal static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target is Type ? null : target, args);
        }

        /// <summary>Starts a program under mono with this run's environment, plus the given changes.</summary>
        internal static Process Start(string exe, string arguments, params string[] environment)
        {
            return StartIn(Environment.CurrentDirectory, exe, arguments, environment);
        }

        /// <summary>Starts a program under mono in the given folder, with this run's environment plus the given changes.</summary>
        internal static Process StartIn(string folder, string exe, string arguments, params string[] environment)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = folder };
            for (int i = 0; i < environment.Length; i += 2)
                info.EnvironmentVariables[environment[i]] = environment[i + 1];
            return Process.Start(info);
        }

        internal static string Shell(string command)
        {
            Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        /// <summary>Drops the server that a StatusForm added, so that no session reports to the disposed window.</summary>
        internal static void ForgetServer(Form statusForm)
        {
            VideoOS.CentralSession.ServerController controller = VideoOS.CentralSession.ServerController.Instance;
            lock (controller.SyncRoot)
                Field<System.Collections.Hashtable>(controller, "servers").Remove(Field<global::DisplayStatus.ServerState.Server>(statusForm, "server").GuidHost);
        }

        internal static string Today
        {
            get { return DateTime.Now.ToString("yyyyMMdd"); }
        }
    }
}
