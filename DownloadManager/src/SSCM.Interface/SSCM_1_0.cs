/*
 * Puts the interface onto one install folder's data file. Each change goes through Change, which
 * loads the file under the interface mutex, runs a lambda, writes the file back and turns any
 * exception into a failed result, so no state is kept in this object. Start calls check their
 * change and record a PendingCommand with a new id. ActionDone removes that command, applies it on
 * "ok", cleans up after a cancelled element, and republishes the pages. ShowManager reads without
 * writing and blocks until its window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SSCM.Interface
{
    /// <summary>
    /// The Download Manager installed in one folder. Start calls check a change and keep it as a
    /// pending command with the manager's data; ActionDone applies or drops it and publishes.
    /// </summary>
    internal class SSCM_1_0 : ISSCM_1_0
    {
        private readonly string installPath;
        private readonly string applicationName;

        internal SSCM_1_0(string installPath, string applicationName)
        {
            this.installPath = installPath;
            this.applicationName = applicationName;
        }

        private ISSCMResult1_0 Change(Func<ManagerData, SSCMResult> change)
        {
            try
            {
                // The file is rewritten even when the lambda returns a failed result. If the
                // lambda throws, nothing is written.
                return ManagerData.Use(installPath, true, change);
            }
            catch (Exception ex)
            {
                return SSCMResult.Failed("The Download Manager's data cannot be used: " + ex.Message);
            }
        }

        private SSCMResult Start(ManagerData data, PendingCommand command)
        {
            command.Id = Guid.NewGuid().ToString();
            command.Application = applicationName;
            data.Pending.Add(command);
            // Path is returned only for an added element, so the caller knows where to put its
            // files before confirming.
            return new SSCMResult { Success = true, CommandId = command.Id, Path = command.Element == null ? null : command.Element.Path };
        }

        public ISSCMResult1_0 ShowManager()
        {
            ManagerData data;
            try
            {
                data = ManagerData.Use(installPath, false, d => d);
            }
            catch (Exception ex)
            {
                // Deserialization errors arrive wrapped in another exception; its inner message is
                // the one that says what went wrong.
                return SSCMResult.Failed("The Download Manager's data cannot be read: " + (ex.InnerException ?? ex).Message);
            }
            // Application.Run blocks the calling thread until the window is closed.
            Application.Run(new ManagerForm(data));
            return new SSCMResult { Success = true };
        }

        public ISSCMResult1_0 StartSuppress()
        {
            // While this command is pending, Publish writes no pages.
            return Change(data => Start(data, new PendingCommand { Kind = "Suppress" }));
        }

        public ISSCMResult1_0 StartAddSystem(string downloadPagePath, string name)
        {
            return Change(data => data.Systems.Any(s => s.Name == name)
                ? SSCMResult.Failed("The system " + name + " is already registered.")
                : Start(data, new PendingCommand { Kind = "AddSystem", System = new SystemEntry { Name = name, PagePath = downloadPagePath } }));
        }

        public ISSCMResult1_0 StartRemoveSystem(string name)
        {
            return Change(data => data.Systems.Any(s => s.Name == name)
                ? Start(data, new PendingCommand { Kind = "RemoveSystem", System = new SystemEntry { Name = name } })
                : SSCMResult.Failed("The system " + name + " is not registered."));
        }

        public ISSCMResult1_0 StartAddElement(string referencedFile, string description, string product, string group, string version, string language,
            Dictionary<string, string> titles, Dictionary<string, string> tooltips, Dictionary<string, string> subtitles, bool showWithAllLanguages)
        {
            return Change(data =>
            {
                // An element already registered is not added again; that is nothing to report.
                if (data.Elements.Any(e => e.Group == group && e.Product == product && e.Language == language && e.Version == version))
                    return new SSCMResult { Success = false, ErrorDescription = "" };
                ElementEntry element = new ElementEntry
                {
                    ReferencedFile = referencedFile, Description = description, Product = product, Group = group, Version = version, Language = language,
                    Path = Path.Combine(installPath, "Elements", group, product, language, version), ShowWithAllLanguages = showWithAllLanguages,
                    Titles = ElementEntry.Texts(titles), Tooltips = ElementEntry.Texts(tooltips), Subtitles = ElementEntry.Texts(subtitles)
                };
                return Start(data, new PendingCommand { Kind = "AddElement", Element = element });
            });
        }

        public ISSCMResult1_0 ActionDone(string commandId, string action)
        {
            return Change(data =>
            {
                PendingCommand command = data.Pending.FirstOrDefault(c => c.Id == commandId);
                if (command == null)
                    return SSCMResult.Failed("Unknown command id: " + commandId);
                // Both checks run before the command is removed, so a bad action leaves it
                // pending.
                if (action != "ok" && action != "cancel")
                    return SSCMResult.Failed("Unknown action: " + action);
                data.Pending.Remove(command);
                if (action == "ok")
                {
                    if (command.Kind == "AddSystem")
                        data.Systems.Add(command.System);
                    if (command.Kind == "AddElement")
                        data.Elements.Add(command.Element);
                    if (command.Kind == "RemoveSystem")
                    {
                        // First throws if the system is already gone. Change reports that as a
                        // failure and the file is not rewritten, so the command stays pending.
                        SystemEntry system = data.Systems.First(s => s.Name == command.System.Name);
                        data.Systems.Remove(system);
                        File.Delete(Path.Combine(system.PagePath, ManagerData.PageName));
                    }
                }
                else if (command.Kind == "AddElement" && Directory.Exists(command.Element.Path))
                    Directory.Delete(command.Element.Path, true);
                // Ending a suppression republishes whether it is confirmed or cancelled. Other
                // cancelled commands leave the pages as they are.
                if (action == "ok" || command.Kind == "Suppress")
                    data.Publish();
                return new SSCMResult { Success = true, CommandId = commandId };
            });
        }
    }
}
