/*
 * Shows a snapshot of the manager's data in a tree: systems with their page folders, and elements
 * nested by group, product and language, with one node per version and one line per title under
 * it. Sorting before insertion lets entries that share levels reuse the nodes already made.
 */
using System.Linq;
using System.Windows.Forms;
using DownloadManager;

namespace SSCM.Interface
{
    /// <summary>
    /// The Download Manager window: the registered systems with their page folders, and the
    /// elements by group, product, language and version with their titles.
    /// </summary>
    internal class ManagerForm : Form
    {
        internal readonly TreeView tree = new TreeView();

        internal ManagerForm(ManagerData data)
        {
            Text = OEMStrings.ProductName;
            ClientSize = new System.Drawing.Size(520, 400);
            tree.Dock = DockStyle.Fill;
            Controls.Add(tree);

            TreeNode systems = tree.Nodes.Add("Systems");
            foreach (SystemEntry system in data.Systems)
                systems.Nodes.Add(system.Name + " (" + system.PagePath + ")");
            TreeNode elements = tree.Nodes.Add("Elements");
            foreach (ElementEntry element in data.Elements.OrderBy(e => e.Group).ThenBy(e => e.Product).ThenBy(e => e.Language).ThenBy(e => e.Version))
            {
                TreeNode node = elements;
                foreach (string level in new[] { element.Group, element.Product, element.Language })
                    node = node.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == level) ?? node.Nodes.Add(level);
                TreeNode version = node.Nodes.Add(element.Version);
                foreach (LanguageText title in element.Titles)
                    version.Nodes.Add(title.Language + ": " + title.Text + " – " + ElementEntry.Text(element.Subtitles, title.Language));
            }
            tree.ExpandAll();
        }
    }
}
