/*
 * Main reads command-line options that add or remove systems, suppressions or components through
 * the SSCM interface or the plugin install helper. With no recognised command, it installs a
 * component described by an XML argument file. The interface and the resource manager are static
 * fields set once at startup. Because retrieving the interface can fail without notice, each
 * branch checks it for null. Component installs run InstallComponent, then
 * InstallComponentSSCMSystem when the interface exists, then InstallComponentSSCMLessSystem. Every
 * Start call is closed with ActionDone using the CommandId it returned, and errors appear only as
 * message boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace SSCMRegister
{
    static class Program
    {
        // Arguments handled by main
        static string argsfile = "args.xml";

        /// <summary>
        /// Stays null when retrieval in Main throws; each command branch and install method tests
        /// for that before using it.
        /// </summary>
        static SSCM.Interface.ISSCM_1_0 sscmInterface = null;

        /// <summary>
        /// Assigned at the start of Main; every message box takes its caption from the
        /// ApplicationName resource through this field.
        /// </summary>
        static System.Resources.ResourceManager rm = null;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            System.Reflection.Assembly localAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The resource base name is the assembly name plus .Resource; an assembly named
            // SSCMRegister reads SSCMRegister.Resource.
            string resourcename = localAssembly.GetName().Name + ".Resource";
            rm = new System.Resources.ResourceManager(resourcename, localAssembly);

            try
            {
                // Any exception leaves the field null and Main carries on, so commands that do not
                // need the interface can still run.
                sscmInterface = SSCM.Interface.Factory.Retrieve10Interface(rm.GetString("ApplicationName"));
            }
            catch
            {
                // Nothing to do, even if it fails
            }

            try
            {
                // i indexes the next unread argument, and each branch advances it past the values
                // it consumes.
                int i = 0;
                int handledCommands = 0;
                // Options that match no branch are skipped without any message.
                while (i < args.Length)
                {
                    string option = args[i++];
                    // i : Specify path and name of argument XML
                    if (option == "-i")
                    {
                        // ShowHelp only shows a message and returns, so args[i++] then throws
                        // IndexOutOfRangeException, which the outer catch reports through the
                        // InternalError resource. The same holds for every argument-count check
                        // below.
                        if (i >= args.Length)
                            ShowHelp();

                        // -i is not counted as a command, so a run with only -i path.xml still
                        // installs from path.xml. It must come before an explicit installcomponent
                        // to affect that call.
                        argsfile = args[i++];
                    }
                    else if (option == "startsuppress")
                    {
                        // Every recognised command counts here, so any of them stops the default
                        // install at the end.
                        handledCommands++;
                        if (i >= args.Length)
                            ShowHelp();

                        if (sscmInterface == null)
                        {
                            System.Windows.Forms.MessageBox.Show("Download Manager interface not found.", rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            // The filename argument has not been consumed at this point, so the
                            // next pass reads it as an option and, since it matches nothing, skips
                            // it.
                            continue;
                        }
                        // Should server restart be suppressed
                        SSCM.Interface.ISSCMResult1_0 result = sscmInterface.StartSuppress();
                        if (result.Success)
                        {
                            // FileMode.Create overwrites an existing file; the file holds just the
                            // CommandId line that stopsuppress reads back later.
                            using (System.IO.FileStream fileStream = new System.IO.FileStream(args[i++], System.IO.FileMode.Create))
                            {
                                using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fileStream))
                                {
                                    writer.WriteLine(result.CommandId);
                                }
                            }
                        }
                        else
                        {
                            // As with a missing interface, the filename argument is left for the
                            // next pass, where it is ignored.
                            System.Windows.Forms.MessageBox.Show(result.ErrorDescription, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                    else if (option == "stopsuppress")
                    {
                        handledCommands++;
                        if (i >= args.Length)
                            ShowHelp();

                        // The filename is consumed before the null check, so continue leaves the
                        // loop at the next option.
                        string filename = args[i++];
                        if (sscmInterface == null)
                        {
                            System.Windows.Forms.MessageBox.Show("Download Manager interface not found.", rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            continue;
                        }
                        // FileMode.Open throws when the file is missing, and that ends all
                        // remaining argument processing through the outer catch.
                        using (System.IO.FileStream fileStream = new System.IO.FileStream(filename, System.IO.FileMode.Open))
                        {
                            using (System.IO.StreamReader reader = new System.IO.StreamReader(fileStream))
                            {
                                // Only the first line is read, matching the single line
                                // startsuppress wrote.
                                SSCM.Interface.ISSCMResult1_0 result = sscmInterface.ActionDone(reader.ReadLine(), "ok");
                                if (!result.Success)
                                {
                                    System.Windows.Forms.MessageBox.Show(result.ErrorDescription, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                }
                            }
                        }

                        // The file is deleted even when ActionDone reports failure; the result
                        // only decides whether a message box appears.
                        System.IO.File.Delete(filename);
                    }
                    else if (option == "installcomponent")
                    {
                        handledCommands++;
                        InstallComponent();
                    }
                    else if (option == "uninstallcomponent")
                    {

                        handledCommands++;
                        // Two values must follow: the id, then the name.
                        if (i + 1 >= args.Length)
                            ShowHelp();

                        // The values are read without advancing i, so the i += 2 below has to stay
                        // in step with this call.
                        UnInstallComponent(args[i], args[i + 1]);

                        i += 2; // Move forward beyond 2 parameters 
                    }
                    else if (option == "installsystem")
                    {
                        handledCommands++;
                        // Two values must follow: the download page path, then the name.
                        if (i + 1 >= args.Length)
                            ShowHelp();

                        InstallSystem(args[i], args[i + 1]);
                        i += 2; // Move forward beyond 2 parameters 
                    }
                    else if (option == "uninstallsystem")
                    {
                        handledCommands++;
                        if (i >= args.Length)
                            ShowHelp();

                        UnInstallSystem(args[i++]);
                    }
                }

                // Reached only when no command was recognised, including a run that gives only -i.
                if (handledCommands == 0)
                {
                    InstallComponent();
                }
            }
            catch(Exception ex)
            {
                // Catches anything thrown by parsing or by the commands, including file errors and
                // the index errors described above; processing stops at the first one.
                System.Windows.Forms.MessageBox.Show(string.Format(rm.GetString("InternalError"), ex.Message), rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Pairs StartRemoveSystem with an immediate ActionDone ok, and does nothing when the
        /// interface is missing.
        /// </summary>
        private static void UnInstallSystem(string Name)
        {
            if (sscmInterface != null)
            {
                // We are intending to change
                SSCM.Interface.ISSCMResult1_0 result = sscmInterface.StartRemoveSystem(Name);                
                if (result.Success)
                {
                    sscmInterface.ActionDone(result.CommandId, "ok");
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(result.ErrorDescription, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Uses the same start-then-ActionDone pairing as UnInstallSystem, with StartAddSystem.
        /// </summary>
        private static void InstallSystem(string DownloadpagePath, string Name)
        {
            if (sscmInterface != null)
            {
                SSCM.Interface.ISSCMResult1_0 result = sscmInterface.StartAddSystem(DownloadpagePath, Name);
                if (result.Success)
                {
                    sscmInterface.ActionDone(result.CommandId, "ok");
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(result.ErrorDescription, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }
        }

        private static void UnInstallComponent(string id, string name)
        {
            // The third argument is the name with .xml appended, so Foo gives Foo.xml, the same
            // form InstallComponentSSCMLessSystem passes as product plus .xml.
            SSCMPluginInstallHelper.SSCMPluginInstallHelper.UnInstallPlugin(id, name, name + ".xml");
        }

        private static void InstallComponent()
        {
            // Handle arguments from first Custom Action
            string argGroup = "";
            string argProduct = "";
            string argLanguage = "";
            string argVersion = "";
            string argReferencedfile = "";
            string argSourcefiles = "";
            string argPluginconfiguration = "";
            bool argShowWithAllLanguages = true;

            // Configure a number of options storing data about the component being installed
            try
            {
                System.Xml.XmlDocument document = new System.Xml.XmlDocument();
                // A null resolver stops the load from fetching external DTDs or entities.
                document.XmlResolver = null;
                document.Load(argsfile);

                // These six elements are required: a missing one makes SelectSingleNode return
                // null, and InnerText then throws into the catch below, which shows a message and
                // returns.
                argGroup = document.SelectSingleNode("args/group").InnerText;
                argProduct = document.SelectSingleNode("args/product").InnerText;
                argLanguage = document.SelectSingleNode("args/language").InnerText;
                argVersion = document.SelectSingleNode("args/version").InnerText;
                argReferencedfile = document.SelectSingleNode("args/referencedfile").InnerText;
                argSourcefiles = document.SelectSingleNode("args/sourcefiles").InnerText;

                // Optional; when absent it stays empty, and that decides below whether the path
                // without the interface can run.
                System.Xml.XmlNode pluginconfiguration = document.SelectSingleNode("args/pluginconfiguration");
                if (pluginconfiguration != null)
                    argPluginconfiguration = pluginconfiguration.InnerText;

                System.Xml.XmlNode showWithAllLanguages = document.SelectSingleNode("args/showwithalllanguages");
                if (showWithAllLanguages != null)
                    argShowWithAllLanguages = bool.Parse(showWithAllLanguages.InnerText);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error handling argument xml: " + ex.Message, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            if (sscmInterface != null)
            {
                InstallComponentSSCMSystem(sscmInterface, argGroup, argProduct, argLanguage, argVersion, argReferencedfile, argSourcefiles, argPluginconfiguration, argShowWithAllLanguages);
            }
            else
            {
                // Without the interface a component can only be registered as a plugin, so an
                // empty plugin configuration ends here with a message.
                if (argPluginconfiguration == "")
                {
                    System.Windows.Forms.MessageBox.Show("Download Manager interface not found.", rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                else
                {
                    InstallComponentSSCMLessSystem(argGroup, argProduct, argLanguage, argVersion, argReferencedfile, argSourcefiles, argPluginconfiguration);
                }
            }

        }

        /// <summary>
        /// Only shows the message; callers keep running after it returns.
        /// </summary>
        private static void ShowHelp()
        {
            System.Windows.Forms.MessageBox.Show("Incorrect Parameters", rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }

        /// <summary>
        /// Registers the component with the interface, copies its files into the path the interface
        /// returns and runs the plugin step. The command is closed with ok, or with cancel if
        /// copying or the plugin step throws. The parameter shadows the static field of the same
        /// name.
        /// </summary>
        private static void InstallComponentSSCMSystem(SSCM.Interface.ISSCM_1_0 sscmInterface, string argGroup, string argProduct, string argLanguage, string argVersion, string argReferencedfile, string argSourcefiles, string argPluginconfiguration, bool argShowWithAllLanguages)
        {
            // Get localized group, id, title
            Dictionary<string, string> titles = new Dictionary<string, string>();
            Dictionary<string, string> subtitles = new Dictionary<string, string>();

            // An unknown culture name throws an ArgumentException before any command is started,
            // and Main's catch reports it.
            System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(argLanguage);
            System.Globalization.CultureInfo enculture = new System.Globalization.CultureInfo("en-US");

            // Group always in English on disk, make group available in current language
            string onlyenglishgroup = SSCMStringLibrary.SSCMStringLibrary.GetGroupStringSingle(argGroup, argLanguage, enculture);

            // Product always in English, make sure that a translation always exists...
            string onlyenglishproduct = SSCMStringLibrary.SSCMStringLibrary.GetProductString(argGroup, argProduct, argLanguage, enculture);

            // Skipped for en-US because the entry added below would then reuse that key, and
            // Dictionary.Add throws on a duplicate. For de-DE, both an en-US and a de-DE entry are
            // added.
            if (argLanguage != "en-US")
            {
                // We need to add english names also
                titles.Add("en-US", SSCMStringLibrary.SSCMStringLibrary.GetGroupStringSingle(argGroup, argLanguage, enculture));
                subtitles.Add("en-US", SSCMStringLibrary.SSCMStringLibrary.GetProductString(argGroup, argProduct, argLanguage, enculture));
            }

            // argGroup and argProduct keep the raw keys, which the plugin step localizes itself.
            string localizedProduct = SSCMStringLibrary.SSCMStringLibrary.GetProductString(argGroup, argProduct, argLanguage, culture);
            string localizedGroup = SSCMStringLibrary.SSCMStringLibrary.GetGroupStringSingle(argGroup, argLanguage, culture);

            titles.Add(argLanguage, localizedGroup);
            subtitles.Add(argLanguage, localizedProduct);

            // We are intending to change
            SSCM.Interface.ISSCMResult1_0 result = sscmInterface.StartAddElement(argReferencedfile, "", onlyenglishproduct, onlyenglishgroup, argVersion, argLanguage, titles, null, subtitles, argShowWithAllLanguages);
            if (result.Success)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(result.Path);
                    // Try copying argSourcefiles to result.Path>filename(argSourcefiles);
                    if (System.IO.File.Exists(argSourcefiles))
                    {
                        SSCMPluginInstallHelper.SSCMPluginInstallHelper.CopyFile(argSourcefiles, System.IO.Path.Combine(result.Path, System.IO.Path.GetFileName(argSourcefiles)));
                    }
                    else
                    {
                        CopyDirectory(argSourcefiles, result.Path);
                    }

                    // Runs inside the try, so a failing plugin step also cancels the command.
                    InstallComponentSSCMLessSystem(argGroup, argProduct, argLanguage, argVersion, argReferencedfile, argSourcefiles, argPluginconfiguration);
                }
                catch (Exception ex)
                {
                    // Something went wrong...
                    sscmInterface.ActionDone(result.CommandId, "cancel");
                    System.Windows.Forms.MessageBox.Show(string.Format(rm.GetString("InternalError"), ex.Message), rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }
                SSCM.Interface.ISSCMResult1_0 doneResult = sscmInterface.ActionDone(result.CommandId, "ok");
                if(!doneResult.Success)
                    System.Windows.Forms.MessageBox.Show(doneResult.ErrorDescription, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            else if (result.ErrorDescription != "")
            {
                System.Windows.Forms.MessageBox.Show(result.ErrorDescription, rm.GetString("ApplicationName"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recursively mirrors src into dst, creating folders as needed: a src holding x.dll and
        /// sub\y.dll gives dst\x.dll and dst\sub\y.dll. A src that does not exist makes
        /// GetFileSystemEntries throw DirectoryNotFoundException, and the caller cancels the
        /// command.
        /// </summary>
        public static void CopyDirectory(string src, string dst)
        {
            if (!System.IO.Directory.Exists(dst))
            { System.IO.Directory.CreateDirectory(dst); }

            string[] fileslist = System.IO.Directory.GetFileSystemEntries(src);

            foreach (string element in fileslist)
            {
                if (System.IO.Directory.Exists(element))
                    CopyDirectory(element, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(element)));
                else
                    SSCMPluginInstallHelper.SSCMPluginInstallHelper.CopyFile(element, System.IO.Path.Combine(dst, System.IO.Path.GetFileName(element)));
            }
        }

        private static void InstallComponentSSCMLessSystem(string argGroup, string argProduct, string argLanguage, string argVersion, string argReferencedfile, string argSourcefiles, string argPluginconfiguration)
        {
            // An empty configuration registers no plugin, and the method then does nothing.
            if (argPluginconfiguration != "")
            {
                // Get localized group, id, title
                System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo(argLanguage);
                string group = SSCMStringLibrary.SSCMStringLibrary.GetGroupStringSingle(argGroup, argLanguage, culture);
                string title = SSCMStringLibrary.SSCMStringLibrary.GetProductString(argGroup, argProduct, argLanguage, culture);
                // Plain concatenation without separators: group G, product P, language en-US and
                // version 1.0 give GPen-US1.0.
                string id = argGroup + argProduct + argLanguage + argVersion;

                // Builds a plugin element with an id attribute and the child elements name,
                // subtitle, an empty tooltip and path, in that order.
                System.Xml.XmlDocument configuration = new System.Xml.XmlDocument();

                System.Xml.XmlNode pluginNode = configuration.CreateElement("plugin");
                // The plugin element is the document root, and InstallPlugin receives that node
                // rather than the document.
                configuration.AppendChild(pluginNode);

                // Plugin node
                System.Xml.XmlAttribute idattribute = configuration.CreateAttribute("id");
                idattribute.Value = id;
                pluginNode.Attributes.Append(idattribute);
                
                // Group
                System.Xml.XmlNode groupnode = configuration.CreateElement("name");
                groupnode.InnerText = group;
                pluginNode.AppendChild(groupnode);

                // Title
                System.Xml.XmlNode titlenode = configuration.CreateElement("subtitle");
                titlenode.InnerText = title;
                pluginNode.AppendChild(titlenode);

                // Tooltip
                System.Xml.XmlNode tooltipnode = configuration.CreateElement("tooltip");
                pluginNode.AppendChild(tooltipnode);

                // Path
                System.Xml.XmlNode pathnode = configuration.CreateElement("path");
                pathnode.InnerText = argReferencedfile;
                pluginNode.AppendChild(pathnode);

                // The file name argument is the product plus .xml, the same form
                // UnInstallComponent builds from its name, so product Cam gives Cam.xml.
                SSCMPluginInstallHelper.SSCMPluginInstallHelper.InstallPlugin(pluginNode, id, argReferencedfile, argPluginconfiguration, argProduct, argProduct + ".xml");
            }

        }
    }
}
