/*
 * Drives the Download Manager through the ISSCM_1_0 interface that Factory returns, against the
 * real install folder named by DM_INSTALL and a page folder under the run folder. Every Start call
 * only records a command and returns its id. ActionDone with "ok" applies the change and "cancel"
 * drops it, so most tests wrap each Start in Done. The tests check the effects in the generated
 * index.html, in DownloadManager.xml, in the manager's tree view and in child processes. The
 * constructor resets the folder before each test, and Helpers turns off parallel runs, so tests
 * never see each other's data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SSCM.Interface;
using Xunit;

namespace Tests.DownloadManager
{
    /// <summary>The Download Manager through Factory, as SSCMManager and SSCMRegister reach it.</summary>
    public class ManagerTests
    {
        /// <summary>
        /// The install folder. Reset empties it, and the registry tests point InstallPath back at
        /// it when they finish.
        /// </summary>
        internal static readonly string Install = Environment.GetEnvironmentVariable("DM_INSTALL");
        /// <summary>
        /// Registering a system with this file's folder writes index.html there once the command is
        /// confirmed.
        /// </summary>
        internal static readonly string Page = Path.Combine(Helpers.RunDir, "pages", "index.html");

        /// <summary>A constant of SSCM.Interface's OEMStrings.</summary>
        internal static string Oem(string name)
        {
            // Field treats a Type target as a request for a static field. This reads the constant
            // from DownloadManager.OEMStrings in the assembly that holds Factory.
            return Helpers.Field<string>(typeof(Factory).Assembly.GetType("DownloadManager.OEMStrings"), name);
        }

        public ManagerTests()
        {
            // xUnit builds a new instance for each test, so every test starts from an empty
            // install folder and no page.
            Reset();
        }

        /// <summary>Empties the Download Manager's install folder and removes the page.</summary>
        internal static void Reset()
        {
            // Deletes subfolders recursively and files one by one, which leaves the install folder
            // itself in place.
            foreach (string entry in Directory.GetFileSystemEntries(Install))
                if (Directory.Exists(entry)) Directory.Delete(entry, true); else File.Delete(entry);
            if (File.Exists(Page))
                File.Delete(Page);
        }

        private static ISSCM_1_0 Manager()
        {
            // Each call retrieves a new interface. Pending commands must therefore live in the
            // manager's data, which the suppression test depends on.
            return Factory.Retrieve10Interface("Tests");
        }

        private static void Done(ISSCMResult1_0 started)
        {
            // The manager's error text becomes the assertion message, and the confirmation must
            // succeed too.
            Assert.True(started.Success, started.ErrorDescription);
            Assert.True(Manager().ActionDone(started.CommandId, "ok").Success);
        }

        private static ISSCMResult1_0 AddElement(string product, string language, bool showWithAllLanguages)
        {
            // With language "en-US" both initializer entries use the same key and the later one
            // wins, giving "Clients en-US". The branch below then sets the plain texts back.
            // Example: "da-DK" gives titles {en-US: "Clients", da-DK: "Clients da-DK"}.
            Dictionary<string, string> titles = new Dictionary<string, string> { ["en-US"] = "Clients", [language] = "Clients " + language };
            Dictionary<string, string> subtitles = new Dictionary<string, string> { ["en-US"] = product, [language] = product + " " + language };
            if (language == "en-US")
            {
                titles[language] = "Clients";
                subtitles[language] = product;
            }
            return Manager().StartAddElement(product + ".exe", "", product, "Clients", "1.0", language, titles, null, subtitles, showWithAllLanguages);
        }

        /// <summary>The page's list for one language.</summary>
        private static string Section(string language)
        {
            string page = File.ReadAllText(Page);
            // Returns the text from the language's h2 heading up to the next closing list tag, or
            // "" when there is no such heading.
            int start = page.IndexOf("<h2 lang=\"" + language + "\">");
            return start < 0 ? "" : page.Substring(start, page.IndexOf("</ul>", start) - start);
        }

        [Fact]
        public void Manager_ShowsWhatIsRegistered_OrWhyNot()
        {
            Done(Manager().StartAddSystem(Path.GetDirectoryName(Page), "Site"));
            Done(AddElement("Viewer", "en-US", true));
            List<string> nodes = new List<string>();
            // A Windows Forms timer fires on this thread while ShowManager runs. Each tick copies
            // the node texts from every form titled with ProductName and then closes that form,
            // which lets ShowManager return.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Text == Oem("ProductName")).ToArray())
                {
                    Action<TreeNodeCollection> collect = null;
                    // The lambda is declared null first so that it can call itself. It collects
                    // the nodes depth-first, each parent before its children.
                    collect = level => { foreach (TreeNode node in level) { nodes.Add(node.Text); collect(node.Nodes); } };
                    collect(Helpers.Field<TreeView>(form, "tree").Nodes);
                    form.Close();
                }
            };
            timer.Start();
            Assert.True(Manager().ShowManager().Success);
            timer.Stop();
            Assert.Contains("Site (" + Path.GetDirectoryName(Page) + ")", nodes);
            // In pre-order, the nodes after "Elements" are group, product, language, version, and
            // then a language-prefixed title with subtitle.
            Assert.Equal(new[] { "Clients", "Viewer", "en-US", "1.0", "en-US: Clients – Viewer" }, nodes.SkipWhile(n => n != "Elements").Skip(1));

            Process shown = Helpers.Start(Environment.GetEnvironmentVariable("SSCMMANAGER"), "");
            // Waits for a top-level window with that title. The finally block kills the process
            // even when the wait fails.
            try { Assert.True(Helpers.PumpUntil(() => global::DisplayStatus.SystemTray.FindWindow(null, Oem("ProductName")) != 0)); }
            finally { shown.Kill(); shown.WaitForExit(); }

            // A truncated data file must make ShowManager fail with the unreadable-data
            // description.
            File.WriteAllText(Path.Combine(Install, "DownloadManager.xml"), "<ManagerData><Systems>");
            ISSCMResult1_0 unreadable = Manager().ShowManager();
            Assert.False(unreadable.Success);
            Assert.StartsWith("The Download Manager's data cannot be read", unreadable.ErrorDescription);

            string emptyRegistry = Path.Combine(Helpers.RunDir, "no-registry");
            Directory.CreateDirectory(emptyRegistry);
            // An empty registry folder hides the install key from the child process. The program
            // must still exit on its own with code 0.
            Process notInstalled = Helpers.Start(Environment.GetEnvironmentVariable("SSCMMANAGER"), "", "MONO_REGISTRY_PATH", emptyRegistry);
            Assert.True(notInstalled.WaitForExit(15000));
            Assert.Equal(0, notInstalled.ExitCode);
        }

        [Fact]
        public void Changes_AreAppliedOnOk_AndDroppedOnCancel()
        {
            ISSCMResult1_0 system = Manager().StartAddSystem(Path.GetDirectoryName(Page), "Site");
            // Before confirmation the page does not exist, so the change is deferred.
            Assert.False(File.Exists(Page));
            Assert.True(Manager().ActionDone(system.CommandId, "ok").Success);
            Assert.True(File.Exists(Page));

            ISSCMResult1_0 element = AddElement("Viewer", "en-US", true);
            Assert.StartsWith(Install, element.Path);
            // The test creates the element folder itself, so that removal on cancel can be
            // observed.
            Directory.CreateDirectory(element.Path);
            Assert.True(Manager().ActionDone(element.CommandId, "cancel").Success);
            Assert.False(Directory.Exists(element.Path));
            Assert.DoesNotContain("Viewer", File.ReadAllText(Page));

            // After cancel the command id is forgotten, and a later "ok" fails with this exact
            // text.
            ISSCMResult1_0 unknown = Manager().ActionDone(element.CommandId, "ok");
            Assert.False(unknown.Success);
            Assert.Equal("Unknown command id: " + element.CommandId, unknown.ErrorDescription);

            Done(Manager().StartRemoveSystem("Site"));
            Assert.False(File.Exists(Page));
        }

        [Fact]
        public void DuplicatesAndUnknowns_AreRefused()
        {
            Done(Manager().StartAddSystem(Path.GetDirectoryName(Page), "Site"));
            // A second system with the same name is refused even with another folder.
            Assert.Equal("The system Site is already registered.", Manager().StartAddSystem("/elsewhere", "Site").ErrorDescription);
            Assert.Equal("The system Other is not registered.", Manager().StartRemoveSystem("Other").ErrorDescription);

            Done(AddElement("Viewer", "en-US", true));
            ISSCMResult1_0 again = AddElement("Viewer", "en-US", true);
            Assert.False(again.Success);
            // A duplicate element fails with an empty description.
            Assert.Equal("", again.ErrorDescription);
        }

        [Fact]
        public void Suppression_DefersThePage_UntilItEnds()
        {
            Done(Manager().StartAddSystem(Path.GetDirectoryName(Page), "Site"));
            ISSCMResult1_0 suppress = Manager().StartSuppress();
            Done(AddElement("Viewer", "en-US", true));
            // While the suppression command is pending, confirmed additions do not reach the page.
            Assert.DoesNotContain("Viewer", File.ReadAllText(Page));
            // Another process ends it: the pending command lives in the manager's data.
            Assert.True(Factory.Retrieve10Interface("other").ActionDone(suppress.CommandId, "ok").Success);
            Assert.Contains("Viewer", File.ReadAllText(Page));
        }

        [Fact]
        public void Page_ListsAnElementUnderOtherLanguages_OnlyWhenShownWithAll()
        {
            Done(Manager().StartAddSystem(Path.GetDirectoryName(Page), "Site"));
            // Viewer is shown with all languages and Player is not. Both appear under da-DK with
            // da-DK texts, but only Viewer appears under en-US with its en-US texts.
            Done(AddElement("Viewer", "da-DK", true));
            Done(AddElement("Player", "da-DK", false));
            Assert.Contains(">Clients da-DK</a> Viewer da-DK", Section("da-DK"));
            Assert.Contains(">Clients da-DK</a> Player da-DK", Section("da-DK"));
            Assert.Contains(">Clients</a> Viewer", Section("en-US"));
            Assert.DoesNotContain("Player", Section("en-US"));
        }

        [Fact]
        public void NotInstalled_GivesNoInterface()
        {
            // Opens or creates HKLM\RegistryLocation\ProgramName. When InstallPath points at a
            // missing folder, Factory returns null, and the finally block restores the path for
            // later tests.
            RegistryKey key = Registry.LocalMachine.CreateSubKey(Oem("RegistryLocation") + "\\" + Oem("ProgramName"));
            try
            {
                key.SetValue("InstallPath", Path.Combine(Helpers.RunDir, "nowhere"));
                Assert.Null(Factory.Retrieve10Interface(""));
            }
            finally { key.SetValue("InstallPath", Install); key.Close(); }
        }
    }
}
