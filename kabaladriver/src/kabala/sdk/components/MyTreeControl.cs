using commons;
using com.zalsalio.kabala.commons;
using kabala.sdk.bean;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace kabala.sdk.components
{
    /// <summary>
    /// The cloud folder tree of the browser dialog: one root per space, each folder's children
    /// listed from the server through KabalaSpace when it is first expanded. With singleModel the
    /// selected node is the result; otherwise the checked nodes are.
    /// </summary>
    public class MyTreeControl : Control
    {
        private TreeView tree = new TreeView();
        private bool includeFile;

        /// <summary>
        /// dialogSpaces keeps only the spaces offered to dialogs; space, when not empty, keeps only
        /// the space whose id or root it names.
        /// </summary>
        public MyTreeControl(bool includeFile, bool singleModel, bool dialogSpaces, string space)
        {
            this.includeFile = includeFile;
            tree.Dock = DockStyle.Fill;
            tree.CheckBoxes = !singleModel;
            tree.HideSelection = false;
            tree.BeforeExpand += new TreeViewCancelEventHandler(tree_BeforeExpand);
            Controls.Add(tree);

            List<SessionSpace> spaces = dialogSpaces ? KabalaSession.listspaces(KabalaSpaceflag.SHOWONDIALOG) : KabalaSession.listspaces();
            foreach (SessionSpace s in spaces)
            {
                if (space != null && space.Length > 0 && !space.Equals(s.spaceid) && !space.Equals(s.spaceroot))
                {
                    continue;
                }
                tree.Nodes.Add(newNode(s.spacename, s.spaceroot, true));
            }
        }

        private TreeNode newNode(string text, string path, bool isdir)
        {
            TreeNode node = new TreeNode(text);
            node.Tag = path;
            if (isdir)
            {
                // A placeholder child shows the expand sign until the folder is listed.
                node.Nodes.Add(new TreeNode(""));
            }
            return node;
        }

        private void tree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count != 1 || e.Node.Nodes[0].Tag != null)
            {
                return;
            }
            e.Node.Nodes.Clear();
            try
            {
                List<Spacenode> children = KabalaSpace.listdir((string)e.Node.Tag, true, includeFile, true);
                if (children != null)
                {
                    foreach (Spacenode child in children)
                    {
                        e.Node.Nodes.Add(newNode(KFileTools.getName(child.path), child.path, !child.isfile));
                    }
                }
            }
            catch (Exception ex)
            {
                KLogs.error(ex);
            }
        }

        public string getDialogResult()
        {
            return tree.SelectedNode == null ? "" : (string)tree.SelectedNode.Tag;
        }

        public string[] getDialogCheckboxs()
        {
            List<string> paths = new List<string>();
            collectChecked(tree.Nodes, paths);
            return paths.ToArray();
        }

        private void collectChecked(TreeNodeCollection nodes, List<string> paths)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Checked && node.Tag != null)
                {
                    paths.Add((string)node.Tag);
                }
                collectChecked(node.Nodes, paths);
            }
        }
    }
}
