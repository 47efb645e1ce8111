using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using DownloadManager;

namespace SSCM.Interface
{
    /// <summary>A registered system: its name and the folder its download page is written to.</summary>
    public class SystemEntry
    {
        public string Name;
        public string PagePath;
    }

    /// <summary>A text in one language.</summary>
    public class LanguageText
    {
        [XmlAttribute] public string Language;
        [XmlText] public string Text;
    }

    /// <summary>A registered element (a downloadable component) and the folder its files go to.</summary>
    public class ElementEntry
    {
        public string ReferencedFile, Description, Product, Group, Version, Language, Path;
        public bool ShowWithAllLanguages;
        public List<LanguageText> Titles = new List<LanguageText>(), Tooltips = new List<LanguageText>(), Subtitles = new List<LanguageText>();

        internal static List<LanguageText> Texts(Dictionary<string, string> texts)
        {
            return texts == null ? new List<LanguageText>() : texts.Select(t => new LanguageText { Language = t.Key, Text = t.Value }).ToList();
        }

        internal static string Text(List<LanguageText> texts, string language)
        {
            LanguageText text = texts.FirstOrDefault(t => t.Language == language) ?? texts.FirstOrDefault(t => t.Language == "en-US");
            return text == null ? null : text.Text;
        }
    }

    /// <summary>A started command that waits for ActionDone; Kind is AddSystem, RemoveSystem, AddElement or Suppress.</summary>
    public class PendingCommand
    {
        public string Id, Kind, Application;
        public SystemEntry System;
        public ElementEntry Element;
    }

    /// <summary>
    /// The manager's data: one plain XML file in its install folder, read and written under the
    /// interface mutex, so that a command started by one process can be ended by another.
    /// </summary>
    public class ManagerData
    {
        public List<SystemEntry> Systems = new List<SystemEntry>();
        public List<ElementEntry> Elements = new List<ElementEntry>();
        public List<PendingCommand> Pending = new List<PendingCommand>();

        internal const string FileName = "DownloadManager.xml";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(ManagerData));

        internal static T Use<T>(string installPath, bool write, Func<ManagerData, T> use)
        {
            string file = System.IO.Path.Combine(installPath, FileName);
            using (Mutex mutex = new Mutex(false, OEMStrings.InterfaceMutexName))
            {
                mutex.WaitOne();
                try
                {
                    ManagerData data = new ManagerData();
                    if (File.Exists(file))
                        using (FileStream stream = File.OpenRead(file))
                            data = (ManagerData)serializer.Deserialize(stream);
                    T result = use(data);
                    if (write)
                        using (FileStream stream = File.Create(file))
                            serializer.Serialize(stream, data);
                    return result;
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Writes each system's download page, unless a suppression is pending: one list per
        /// language, holding the elements of that language and those shown with all languages.
        /// </summary>
        internal void Publish()
        {
            if (Pending.Any(c => c.Kind == "Suppress"))
                return;
            List<string> languages = Elements.SelectMany(e => e.Titles.Select(t => t.Language).Concat(new[] { e.Language })).Distinct().OrderBy(l => l).ToList();
            foreach (SystemEntry system in Systems)
            {
                StringBuilder page = new StringBuilder("<html>\n<head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(system.Name) + "</title></head>\n<body>\n<h1>"
                    + WebUtility.HtmlEncode(system.Name) + "</h1>\n");
                foreach (string language in languages)
                {
                    page.Append("<h2 lang=\"" + language + "\">" + language + "</h2>\n<ul>\n");
                    foreach (ElementEntry element in Elements.Where(e => e.ShowWithAllLanguages || e.Language == language).OrderBy(e => e.Group).ThenBy(e => e.Product).ThenBy(e => e.Version))
                        page.Append("<li><a href=\"" + new Uri(System.IO.Path.Combine(element.Path, element.ReferencedFile)).AbsoluteUri + "\" title=\""
                            + WebUtility.HtmlEncode(ElementEntry.Text(element.Tooltips, language) ?? "") + "\">"
                            + WebUtility.HtmlEncode(ElementEntry.Text(element.Titles, language) ?? element.Group) + "</a> "
                            + WebUtility.HtmlEncode(ElementEntry.Text(element.Subtitles, language) ?? element.Product) + "</li>\n");
                    page.Append("</ul>\n");
                }
                Directory.CreateDirectory(system.PagePath);
                File.WriteAllText(System.IO.Path.Combine(system.PagePath, PageName), page.Append("</body>\n</html>\n").ToString());
            }
        }

        internal const string PageName = "index.html";
    }
}
