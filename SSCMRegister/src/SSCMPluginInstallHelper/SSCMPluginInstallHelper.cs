using System.IO;
using System.Xml;
using Microsoft.Win32;
using DownloadManager;

namespace SSCMPluginInstallHelper
{
    /// <summary>
    /// Copies component files and installs plugin XML files. Each installed plugin is recorded by id
    /// under HKEY_LOCAL_MACHINE\RegistryLocation\PluginInstallHelper, holding the file's path, so that
    /// uninstalling by id finds it again.
    /// </summary>
    public static class SSCMPluginInstallHelper
    {
        private static readonly string recordKey = OEMStrings.RegistryLocation + "\\" + OEMStrings.PluginInstallHelper;

        public static void CopyFile(string source, string target)
        {
            File.Copy(source, target, true);
        }

        public static void InstallPlugin(XmlNode pluginNode, string id, string referencedFile, string pluginConfiguration, string product, string xmlFileName)
        {
            Directory.CreateDirectory(pluginConfiguration);
            string file = Path.GetFullPath(Path.Combine(pluginConfiguration, xmlFileName));
            pluginNode.OwnerDocument.Save(file);
            using (RegistryKey records = Registry.LocalMachine.CreateSubKey(recordKey))
                records.SetValue(id, file);
        }

        public static void UnInstallPlugin(string id, string name, string xmlFileName)
        {
            using (RegistryKey records = Registry.LocalMachine.CreateSubKey(recordKey))
            {
                string file = records.GetValue(id) as string;
                if (file == null)
                    return;
                File.Delete(file);
                records.DeleteValue(id);
            }
        }
    }
}
