/*
 * Runs SSCMRegister the way an installer does: as a mono child process inside a fresh copy of
 * SSCMRegister/example for each test. It works against the same Download Manager install folder,
 * which the constructor empties. One test instead calls Main in this process by reflection and
 * collects the message boxes it shows. The assertions check the files copied under the install
 * folder, the generated page, DownloadManager.xml and the plugin XML written into the component
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using Tests.DownloadManager;
using Xunit;

namespace Tests.Register
{
    /// <summary>SSCMRegister run as an installer runs it, against the Download Manager in the run folder.</summary>
    public class RegisterTests
    {
        private static readonly string Exe = Environment.GetEnvironmentVariable("SSCMREGISTER");
        private static readonly string Pages = Path.GetDirectoryName(ManagerTests.Page);
        /// <summary>
        /// Each test gets a unique folder, so copies never collide. Guid "N" format gives 32 hex
        /// digits with no dashes.
        /// </summary>
        private readonly string component = Path.Combine(Helpers.RunDir, "component" + Guid.NewGuid().ToString("N"));

        public RegisterTests()
        {
            ManagerTests.Reset();
            // Copies the example component, which contains args.xml and the files the runs refer
            // to.
            Helpers.Shell("cp -r '" + Path.Combine(Helpers.Top, "SSCMRegister/example") + "' '" + component + "'");
        }

        /// <summary>Runs SSCMRegister in the component's folder; these runs show no message box.</summary>
        private void Run(string arguments, params string[] environment)
        {
            // The working directory is the component folder, so relative names such as args.xml,
            // suppress.id and plugins resolve there. The run must exit within 30 s with code 0.
            Process process = Helpers.StartIn(component, Exe, arguments, environment);
            Assert.True(process.WaitForExit(30000));
            Assert.Equal(0, process.ExitCode);
        }

        /// <summary>Runs SSCMRegister's Main in this process and returns the messages it shows.</summary>
        private static List<string> Messages(params string[] args)
        {
            // Casting the array to object passes it as Main's single argument instead of spreading
            // it into Call's params.
            return Helpers.CloseMessageBoxes(() => Helpers.Call(typeof(SSCMRegister.Program), "Main", (object)args));
        }

        private string Plugin
        {
            // The plugins folder comes from the pluginconfiguration element of args.xml; the later
            // tests remove that element.
            get { return Path.Combine(component, "plugins", "Viewer.xml"); }
        }

        [Fact]
        public void InstallComponent_RegistersCopiesAndWritesThePlugin()
        {
            Run("installsystem \"" + Pages + "\" Site");
            // A run without arguments is checked for the same effects as installcomponent.
            Run("");
            // The copied file's path uses the group and product as "Client programs" and "Viewer",
            // while the page also shows the da-DK texts.
            Assert.True(File.Exists(Path.Combine(ManagerTests.Install, "Elements", "Client programs", "Viewer", "da-DK", "1.0", "Viewer.txt")));
            Assert.Contains(">Klientprogrammer</a> Fremviser", File.ReadAllText(ManagerTests.Page));
            Assert.Contains(">Client programs</a> Viewer", File.ReadAllText(ManagerTests.Page));
            // Compared after stripping newlines and double spaces. The id joins group, product,
            // language and version: Clients + Viewer + da-DK + 1.0.
            string plugin = "<plugin id=\"ClientsViewerda-DK1.0\"><name>Klientprogrammer</name><subtitle>Fremviser</subtitle><tooltip /><path>Viewer.txt</path></plugin>";
            Assert.Equal(plugin, File.ReadAllText(Plugin).Replace("\n", "").Replace("  ", ""));

            // Without the Download Manager only the plugin XML is written, the same one.
            File.Delete(Plugin);
            // Against the component's own registry folder the manager is not found, yet the same
            // plugin file is still written.
            Run("-i args.xml installcomponent", "MONO_REGISTRY_PATH", Path.Combine(component, "registry"));
            Assert.Equal(plugin, File.ReadAllText(Plugin).Replace("\n", "").Replace("  ", ""));
        }

        [Fact]
        public void UninstallComponent_RemovesThePluginXml()
        {
            Run("installcomponent");
            Assert.True(File.Exists(Plugin));
            // Takes the plugin id and the product name, and deletes the plugin file.
            Run("uninstallcomponent ClientsViewerda-DK1.0 Viewer");
            Assert.False(File.Exists(Plugin));
        }

        [Fact]
        public void InstallAndUninstallSystem()
        {
            Run("installsystem \"" + Pages + "\" Site");
            Assert.Contains("<Name>Site</Name>", File.ReadAllText(Path.Combine(ManagerTests.Install, "DownloadManager.xml")));
            Assert.True(File.Exists(ManagerTests.Page));
            Run("uninstallsystem Site");
            Assert.DoesNotContain("<Name>Site</Name>", File.ReadAllText(Path.Combine(ManagerTests.Install, "DownloadManager.xml")));
            Assert.False(File.Exists(ManagerTests.Page));
        }

        [Fact]
        public void Suppression_HoldsThePages_UntilStopsuppress()
        {
            Run("installsystem \"" + Pages + "\" Site");
            // startsuppress writes the command id, a GUID, into the named file. stopsuppress reads
            // it, ends suppression, and deletes the file.
            Run("startsuppress suppress.id");
            Guid id;
            Assert.True(Guid.TryParse(File.ReadAllText(Path.Combine(component, "suppress.id")).Trim(), out id));
            Run("installcomponent");
            Assert.DoesNotContain("Fremviser", File.ReadAllText(ManagerTests.Page));
            Run("stopsuppress suppress.id");
            Assert.Contains("Fremviser", File.ReadAllText(ManagerTests.Page));
            Assert.False(File.Exists(Path.Combine(component, "suppress.id")));
        }

        [Fact]
        public void Mistakes_ShowTheirMessages()
        {
            // installsystem without a system name is refused with this first message.
            Assert.Equal("Incorrect Parameters", Messages("installsystem", Pages)[0]);

            string incomplete = Path.Combine(component, "incomplete.xml");
            File.WriteAllText(incomplete, "<args><group>Clients</group></args>");
            // An argument file holding only a group yields exactly one message with this prefix.
            Assert.StartsWith("Error handling argument xml: ", Assert.Single(Messages("-i", incomplete, "installcomponent")));

            // A successful run shows nothing; a duplicate name shows the manager's own refusal
            // text.
            Assert.Empty(Messages("installsystem", Pages, "Site"));
            Assert.Equal(new[] { "The system Site is already registered." }, Messages("installsystem", "/elsewhere", "Site"));

            string bare = Path.Combine(component, "bare.xml");
            // Removing the plugin configuration and pointing InstallPath at a missing folder
            // leaves exactly one message, about the missing interface.
            File.WriteAllText(bare, File.ReadAllText(Path.Combine(component, "args.xml")).Replace("<pluginconfiguration>plugins</pluginconfiguration>", ""));
            RegistryKey key = Registry.LocalMachine.CreateSubKey(ManagerTests.Oem("RegistryLocation") + "\\" + ManagerTests.Oem("ProgramName"));
            try
            {
                key.SetValue("InstallPath", Path.Combine(Helpers.RunDir, "nowhere"));
                Assert.Equal(new[] { "Download Manager interface not found." }, Messages("-i", bare, "installcomponent"));
            }
            finally { key.SetValue("InstallPath", ManagerTests.Install); key.Close(); }
        }

        [Fact]
        public void ArgsWithoutPluginOrShownOnlyInItsLanguage()
        {
            Run("installsystem \"" + Pages + "\" Site");
            // Drops the plugin configuration and turns every ">true<" value into ">false<". The
            // element then appears on the page in da-DK but not under the en-US texts.
            File.WriteAllText(Path.Combine(component, "other.xml"), File.ReadAllText(Path.Combine(component, "args.xml"))
                .Replace("<pluginconfiguration>plugins</pluginconfiguration>", "").Replace(">true<", ">false<"));
            Run("-i other.xml installcomponent");
            // Without a plugin configuration, no plugins folder is created.
            Assert.False(Directory.Exists(Path.Combine(component, "plugins")));
            string page = File.ReadAllText(ManagerTests.Page);
            Assert.Contains("Fremviser", page);
            Assert.DoesNotContain(">Client programs</a>", page);
        }

        [Fact]
        public void StringLibrary_Translates_OrPassesTextThrough()
        {
            CultureInfo danish = new CultureInfo("da-DK");
            // Known group and product names get da-DK texts, while already-translated text and an
            // unknown product come back unchanged.
            Assert.Equal("Klientprogrammer", SSCMStringLibrary.SSCMStringLibrary.GetGroupStringSingle("Clients", "da-DK", danish));
            Assert.Equal("Fremviser", SSCMStringLibrary.SSCMStringLibrary.GetProductString("Clients", "Viewer", "da-DK", danish));
            Assert.Equal("Klientprogrammer", SSCMStringLibrary.SSCMStringLibrary.GetGroupStringSingle("Klientprogrammer", "da-DK", danish));
            Assert.Equal("Recorder", SSCMStringLibrary.SSCMStringLibrary.GetProductString("Clients", "Recorder", "da-DK", danish));
        }
    }
}
