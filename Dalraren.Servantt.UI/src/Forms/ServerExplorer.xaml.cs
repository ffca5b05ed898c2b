/*
 * Shows server resources in a WPF TreeView built by hand from TreeViewItems, with a placeholder
 * item under every unexpanded node. The full resource list is fetched once when the control loads;
 * top-level resources become root items, and children are picked out of that cached list on
 * expansion. For resource types 4 and 10 the folder list comes from JSON in the resource's Data.
 * ExpandFolder builds each level from that flat list of backslash-separated paths and tags every
 * child with an IISFolder so deeper levels can reuse the list. Selecting an item rebuilds a path
 * from the headers up to the root and shows it in a message box.
 */
using Dalraren.Servantt.Common;
using Dalraren.Servantt.Common.Resources.WebServers;
using Dalraren.Servantt.Data.Model;
using Dalraren.Servantt.UI.WebServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Windows;
using System.Windows.Controls;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// Interaction logic for ServerExplorer.xaml
    /// </summary>
    public partial class ServerExplorer : UserControl
    {
        /// <summary>
        /// Placeholder put under every unexpanded TreeViewItem; folder_Expanded compares a lone
        /// child against it to decide whether children still need building.
        /// </summary>
        object dummyNode;

        /// <summary>
        /// Holds every resource fetched at load, so expanding a ServerResource item filters this
        /// cached list instead of calling the service again.
        /// </summary>
        IEnumerable<ServerResource> Resources;
        public ServerExplorer()
        {
            InitializeComponent();
            this.Loaded += ServerExplorer_Loaded;
        }


        private async void ServerExplorer_Loaded(object sender, RoutedEventArgs e)
        {
            Resources = await ServerResourceService.Instance.GetResourcesAsync();

            // Only resources without a parent become top-level items; the rest appear as they are
            // reached through expansion.
            foreach (var sr in Resources.Where(x => x.ParentResourceID == null))
            {
                string headerText = sr.Name;
                var item = new TreeViewItem();

                item.Header = headerText;
                item.Tag = sr;
                item.FontWeight = FontWeights.Normal;
                item.Items.Add(dummyNode);
                item.Expanded += folder_Expanded;
                this.foldersItem.Items.Add(item);
            }
        }

        public string SelectedImagePath { get; set; }

        private void folder_Expanded(object sender, RoutedEventArgs e)
        {
            var item = (TreeViewItem)sender;
            // Tag holds either a ServerResource, for items built from the cached list, or an
            // IISFolder, for folder levels, so at most one of these casts succeeds.
            var parentResource = item.Tag as ServerResource;
            var iisFolder = item.Tag as IISFolder;
            if (item.Items.Count == 1 && item.Items[0] == dummyNode)
            {
                // Clearing first makes the check above fail on every later expansion, so each item
                // builds its children once.
                item.Items.Clear();

                // Any exception is swallowed. The placeholder is already gone by then, so the item
                // stays empty and is not rebuilt on later expansions.
                try
                {
                    if (parentResource != null)
                    {
                        switch (parentResource.ServerResourceTypeID)
                        {
                            // Type 2 children come from the cached list by ParentResourceID, and
                            // the header keeps only the text after the last backslash, so
                            // "C:\sites\app" shows as "app".
                            case 2:
                                foreach (var sr in Resources.Where(x => x.ParentResourceID.HasValue && x.ParentResourceID == parentResource.ServerResourceID))
                                {
                                    string headerText = sr.Name;
                                    var subitem = new TreeViewItem();
                                    subitem.Header = headerText.Substring(headerText.LastIndexOf("\\") + 1);
                                    subitem.Tag = sr;
                                    subitem.FontWeight = FontWeights.Normal;
                                    subitem.Items.Add(dummyNode);
                                    subitem.Expanded += folder_Expanded;
                                    item.Items.Add(subitem);
                                }
                                break;
                            case 4: //IIS
                            case 10:
                                var dataset = JsonConvert.DeserializeObject<PostWebsiteData>(parentResource.Data ?? "").Contents;
                                // The first path in Contents is taken as the starting folder, and
                                // its direct children form the first level.
                                string currentFolder = dataset[0];
                                ExpandFolder(item, dataset, currentFolder);
                                break;
                            default:
                                break;
                        }
                    }

                    if (iisFolder != null)
                    {
                        var dataset = iisFolder.AllIISFolders;
                        string currentFolder = iisFolder.CurrentFolder;
                        ExpandFolder(item, dataset, currentFolder);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Direct children are entries with exactly one more backslash than currentFolder that
        /// start with it and a backslash. For "C:\a" (one backslash), "C:\a\b" matches but
        /// "C:\a\b\c" and "C:\ab\c" do not.
        /// </summary>
        void ExpandFolder(TreeViewItem item, List<string> folders, string currentFolder)
        {
            int level = currentFolder.Count(y => y == '\\');
            foreach (var sr in folders.Where(x => x.Count(y => y == '\\') == level + 1 && x.StartsWith(currentFolder + "\\")))
            {
                string headerText = sr;
                var subitem = new TreeViewItem();
                subitem.Header = headerText.Substring(headerText.LastIndexOf("\\") + 1);
                // Every child keeps a reference to the same folder list, so deeper levels are
                // found by filtering that list again rather than re-reading the resource's JSON.
                IISFolder iisFolder = new IISFolder { CurrentFolder = sr, AllIISFolders = folders };
                subitem.Tag = iisFolder;
                subitem.FontWeight = FontWeights.Normal;
                subitem.Items.Add(dummyNode);
                subitem.Expanded += folder_Expanded;
                item.Items.Add(subitem);
            }
        }

        private class IISFolder
        {
            public string CurrentFolder;
            public List<string> AllIISFolders;
        }

        private void foldersItem_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var item = (TreeViewItem)((TreeView)sender).SelectedItem;
            if (item == null)
            { return; }

            SelectedImagePath = "";
            string headerText = "";
            string separator = "";
            // Walks from the selected item up to a top-level item, whose Parent is the TreeView,
            // putting each header in front of the path built so far.
            while (true)
            {
                headerText = item.Header.ToString();
                // No backslash is added after a header that already contains one. With a root
                // "C:\" and a child "sites", the result is "C:\sites" and not a doubled backslash.
                if (headerText.Contains("\\"))
                    separator = "";
                SelectedImagePath = headerText + separator + SelectedImagePath;

                if (item.Parent.GetType().Equals(typeof(TreeView)))
                    break;

                item = (TreeViewItem)item.Parent;
                separator = "\\";
            }
            MessageBox.Show(SelectedImagePath);
        }


    }


}
