/*
 * A WPF control that shows DatabaseSyncItem rows in a Telerik grid and hides rows according to the
 * main window's object-type toggles and its show-identical checkbox. It keeps the two header
 * "select all" checkboxes, for updating the database and the folder, in step with the visible
 * rows. After each change it raises CanSyncDatabaseChange with the number of rows that have an
 * action chosen. Nodes stays null until the first Loaded event, so RefreshGridFilter and the
 * checkbox handlers depend on that event having run. A context menu writes a row's two scripts to
 * temp files and opens them in WinMerge, and the FilteringControl subclass closes its popup after
 * a filter is applied or cleared.
 */
using Dalraren.SQLServer.SQLObjects;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Collections.ObjectModel;

namespace Dalraren.Servantt.UI.Forms.DatabaseSync
{
    /// <summary>
    /// Lógica de interacción para SynchedTreeView.xaml
    /// </summary>
    public partial class SynchedTreeView : UserControl
    {
        private DatabaseSync ParentControl;
        /// <summary>
        /// Loaded can fire again when the control re-enters the visual tree, so this flag makes the
        /// grid setup run once.
        /// </summary>
        private bool firstLoad = true;
        /// <summary>
        /// Source of the type toggles read by RefreshGridFilter and of the WinMerge path in Config.
        /// </summary>
        public MainWindow ParentWindow;
        /// <summary>
        /// Snapshots of the main window toggles, refreshed only when RefreshGridFilter runs.
        /// </summary>
        public bool chkScriptTables2;
        public bool chkScriptViews2;
        public bool chkScriptProcedures2;
        public bool chkScriptTriggers2;
        public bool chkScriptDDLTriggers2;
        public bool chkScriptUDF2;
        public bool chkScriptSchemas2;
        public bool chkScriptRoles2;
        public bool chkScriptUsers2;
        public bool chkShowIdentical2;
        /// <summary>
        /// Item source of grid1, created in the first Loaded handler and null before it.
        /// </summary>
        public ObservableCollection<DatabaseSyncItem> Nodes;

        /// <summary>
        /// Loaded is subscribed after InitializeComponent, so grid1 and the header checkboxes exist
        /// when the handler runs.
        /// </summary>
        public SynchedTreeView(DatabaseSync parentControl, MainWindow parentWindow)
        {
            this.ParentControl = parentControl;
            this.ParentWindow = parentWindow;

            InitializeComponent();
            
            this.Loaded += SynchedTreeView_Loaded;
        }

        /// <summary>
        /// A row's visibility is its type toggle AND (status not Identical OR show-identical); for
        /// example, an Identical table shows only when both the Tables and Show Identical toggles
        /// are on, while a changed table needs only the Tables toggle. Rows whose type is not among
        /// the nine listed keep their current IsVisible.
        /// </summary>
        public void RefreshGridFilter()
        {
            // Each toggle must hold true or false, because IsChecked.Value throws
            // InvalidOperationException when IsChecked is null.
            chkScriptTables2 = IsChecked(ParentWindow.chkScriptTables);
            chkScriptViews2 = IsChecked(ParentWindow.chkScriptViews);
            chkScriptProcedures2 = IsChecked(ParentWindow.chkScriptProcedures);
            chkScriptTriggers2 = IsChecked(ParentWindow.chkScriptTriggers);
            chkScriptDDLTriggers2 = IsChecked(ParentWindow.chkScriptDDLTriggers);
            chkScriptUDF2 = IsChecked(ParentWindow.chkScriptUDF);
            chkScriptSchemas2 = IsChecked(ParentWindow.chkScriptSchemas);
            chkScriptRoles2 = IsChecked(ParentWindow.chkScriptRoles);
            chkScriptUsers2 = IsChecked(ParentWindow.chkScriptUsers);
            chkShowIdentical2 = IsChecked(ParentWindow.chkShowIdentical);

            // ToList materialises the matching rows before ForEach assigns IsVisible.
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.DatabaseRole).ToList().ForEach(x => x.IsVisible = chkScriptRoles2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.DDLTrigger).ToList().ForEach(x => x.IsVisible = chkScriptDDLTriggers2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.Schema).ToList().ForEach(x => x.IsVisible = chkScriptSchemas2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.StoredProcedure).ToList().ForEach(x => x.IsVisible = chkScriptProcedures2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.Table).ToList().ForEach(x => x.IsVisible = chkScriptTables2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.Trigger).ToList().ForEach(x => x.IsVisible = chkScriptTriggers2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.User).ToList().ForEach(x => x.IsVisible = chkScriptUsers2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.UserDefinedFunction).ToList().ForEach(x => x.IsVisible = chkScriptUDF2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));
            Nodes.Where(x => x.Type == SQLObject.SQLObjectType.View).ToList().ForEach(x => x.IsVisible = chkScriptViews2 && ((x.Status != DatabaseSyncItem.StatusEnum.Identical) || chkShowIdentical2));

            // Runs only after every IsVisible flag is set, so the grid filter and the header
            // states see the final visibility.
            RefreshFilters();
        }

        /// <summary>
        /// Adds a grid filter that keeps rows whose IsVisible equals "True", then recomputes both
        /// header checkboxes, each of which raises CanSyncDatabaseChange.
        /// </summary>
        public void RefreshFilters()
        {
            FilterDescriptor filter = new FilterDescriptor();
            filter.Member = "IsVisible";
            filter.Operator = FilterOperator.IsEqualTo;
            filter.Value = "True";
            grid1.FilterDescriptors.Add(filter);

            CheckIfAllVisibleUpdateFolderActionsAreChecked();
            CheckIfAllVisibleUpdateDatabaseActionsAreChecked();
        }

        /// <summary>
        /// The two overloads accept either a Telerik toggle button or a standard checkbox from the
        /// main window.
        /// </summary>
        private bool IsChecked(RadToggleButton checkbox)
        {
            return checkbox.IsChecked.Value;
        }
        private bool IsChecked(CheckBox checkbox)
        {
            return checkbox.IsChecked.Value;
        }

        /// <summary>
        /// One-time setup that binds an empty Nodes collection to the grid and applies the current
        /// filters.
        /// </summary>
        private void SynchedTreeView_Loaded(object sender, RoutedEventArgs e)
        {
            if (!firstLoad) return;
            firstLoad = false;

            DatabaseSyncItem procedure1 = new DatabaseSyncItem(SQLObject.SQLObjectType.StoredProcedure, "[dbo].[sp_StoredProcedure1]", DatabaseSyncItem.InitialLocation.Database);
            procedure1.UpdateFolder = true;

            DatabaseSyncItem procedure2 = new DatabaseSyncItem(SQLObject.SQLObjectType.StoredProcedure, "[dbo].[sp_StoredProcedure2]", DatabaseSyncItem.InitialLocation.Database);
            procedure2.UpdateFolder = false;

            DatabaseSyncItem table1 = new DatabaseSyncItem(SQLObject.SQLObjectType.Table, "[dbo].[Table1]", DatabaseSyncItem.InitialLocation.Database);
            table1.UpdateFolder = false;

            this.Nodes = new ObservableCollection<DatabaseSyncItem>();
            
            // Sets control's data
            this.grid1.ItemsSource = Nodes;

            // Set the focus on the GridView after the nodes have been populated
            this.grid1.Focus();

            // With Nodes empty, both headers end up false and the reported count is 0.
            RefreshGridFilter();
        }

        /// <summary>
        /// Set while a header handler changes many rows, so the per-row handlers only report the
        /// count instead of recomputing and overwriting the header state in the middle of the loop.
        /// </summary>
        bool disableCheckboxEvents = false;
        /// <summary>
        /// Only visible rows take the header value and hidden rows keep theirs; the finally block
        /// re-enables the per-row handlers even if an assignment throws.
        /// </summary>
        private void chkUpdateDatabaseAll_Checked(object sender, RoutedEventArgs e)
        {
            bool toggleValue = ((CheckBox)sender).IsChecked.Value;

            try
            {
                disableCheckboxEvents = true;

                Nodes.Where(x => x.IsVisible).ToList().ForEach(x => { x.UpdateDatabase = toggleValue; });

                // Recomputes the folder header state and raises the sync count once after the bulk
                // change.
                CheckIfAllVisibleUpdateFolderActionsAreChecked();
            }
            finally
            {
                disableCheckboxEvents = false;
            }
        }

        /// <summary>
        /// Folder counterpart of the header handler: it sets UpdateFolder on visible rows and then
        /// recomputes the database header.
        /// </summary>
        private void chkUpdateFolderAll_Checked(object sender, RoutedEventArgs e)
        {
            bool toggleValue = ((CheckBox)sender).IsChecked.Value;

            try
            {
                disableCheckboxEvents = true;

                Nodes.Where(x => x.IsVisible).ToList().ForEach(x => { x.UpdateFolder = toggleValue; });

                CheckIfAllVisibleUpdateDatabaseActionsAreChecked();
            }
            finally
            {
                disableCheckboxEvents = false;
            }
        }

        /// <summary>
        /// Per-row database checkbox handler; outside a bulk change it refreshes the header state,
        /// which also raises the count.
        /// </summary>
        private void chkUpdateDatabase_Checked(object sender, RoutedEventArgs e)
        {
            // Because && binds tighter than ||, a row counts if it can and will update the
            // database, or if it can and will update the folder.
            if (disableCheckboxEvents)
                this.OnCanSyncDatabaseChange(new CanSyncDatabaseEventArgs((from x in Nodes where x.CanUpdateDatabaseAction && x.UpdateDatabase || x.CanUpdateFolderAction && x.UpdateFolder select x).Count()));
            else
                CheckIfAllVisibleUpdateDatabaseActionsAreChecked();
        }

        /// <summary>
        /// Collects the distinct UpdateDatabase values of visible rows that allow the action. For
        /// example, values true, false, true give {true, false}, so the header turns indeterminate;
        /// no values give false; a single value is copied to the header.
        /// </summary>
        private void CheckIfAllVisibleUpdateDatabaseActionsAreChecked()
        {
            var updateDatabaseValues = (from x in Nodes where x.CanUpdateDatabaseAction && x.IsVisible select x.UpdateDatabase).Distinct();
            if (updateDatabaseValues.Count() == 2) chkUpdateDatabaseAll.IsChecked = null;
            else if (updateDatabaseValues.Count() == 0) chkUpdateDatabaseAll.IsChecked = false;
            else chkUpdateDatabaseAll.IsChecked = updateDatabaseValues.Single();

            // The count covers every row in Nodes, hidden ones included.
            this.OnCanSyncDatabaseChange(new CanSyncDatabaseEventArgs((from x in Nodes where x.CanUpdateDatabaseAction && x.UpdateDatabase || x.CanUpdateFolderAction && x.UpdateFolder select x).Count()));
        }

        /// <summary>
        /// Per-row folder checkbox handler, mirroring the database one.
        /// </summary>
        private void chkUpdateFolder_Checked(object sender, RoutedEventArgs e)
        {
            if (disableCheckboxEvents)
                this.OnCanSyncDatabaseChange(new CanSyncDatabaseEventArgs((from x in Nodes where x.CanUpdateDatabaseAction && x.UpdateDatabase || x.CanUpdateFolderAction && x.UpdateFolder select x).Count()));
            else
                CheckIfAllVisibleUpdateFolderActionsAreChecked();
        }

        /// <summary>
        /// Same three-way header logic as the database version, applied to UpdateFolder among
        /// visible rows that allow the folder action.
        /// </summary>
        private void CheckIfAllVisibleUpdateFolderActionsAreChecked()
        {
            var updateFolderValues = (from x in Nodes where x.CanUpdateFolderAction && x.IsVisible select x.UpdateFolder).Distinct();
            if (updateFolderValues.Count() == 2) chkUpdateFolderAll.IsChecked = null;
            else if (updateFolderValues.Count() == 0) chkUpdateFolderAll.IsChecked = false;
            else chkUpdateFolderAll.IsChecked = updateFolderValues.Single();

            this.OnCanSyncDatabaseChange(new CanSyncDatabaseEventArgs((from x in Nodes where x.CanUpdateDatabaseAction && x.UpdateDatabase || x.CanUpdateFolderAction && x.UpdateFolder select x).Count()));
        }

        public event EventHandler<CanSyncDatabaseEventArgs> CanSyncDatabaseChange;
        /// <summary>
        /// The handler is copied to a local first, so an unsubscribe between the null check and the
        /// call cannot cause a null invocation.
        /// </summary>
        public virtual void OnCanSyncDatabaseChange(CanSyncDatabaseEventArgs e)
        {
            EventHandler<CanSyncDatabaseEventArgs> handler = CanSyncDatabaseChange;
            if (handler != null)
                handler(this, e);
        }

        /// <summary>
        /// Carries the number of rows with at least one enabled, selected sync action.
        /// </summary>
        public class CanSyncDatabaseEventArgs : EventArgs
        {
            public int SynchableElements { get; set; }
            public CanSyncDatabaseEventArgs(int synchableElements)
            {
                SynchableElements = synchableElements;
            }
        }

        /// <summary>
        /// Shows a message and stops if no WinMerge path is configured; otherwise it compares the
        /// clicked row's file-system script with its database script.
        /// </summary>
        private void RadMenuItem_Click(object sender, RadRoutedEventArgs e)
        {
            string winmergePath = this.ParentWindow.Config.WinmergePath;
            if (string.IsNullOrWhiteSpace(winmergePath))
            {
                MessageBox.Show("WinMerge is not installed or its path is not configured", "WinMerge not found", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Walks from the menu item up to its context menu to find the grid row that was
            // right-clicked and takes that row's bound item.
            DatabaseSyncItem node = (DatabaseSyncItem)((RadContextMenu)((RadMenuItem)sender).Parent).GetClickedElement<GridViewRowItem>().Item;
            if (node == null) return;
            
            // Both scripts go to files in the TEMP folder, each with a new GUID as its name so
            // separate comparisons never collide.
            string tempDirectory = System.Environment.GetEnvironmentVariable("TEMP");

            string fileSystemScriptFullPath = Alphaleonis.Win32.Filesystem.Path.Combine(tempDirectory, System.Guid.NewGuid().ToString());
            string databaseScriptFullPath = Alphaleonis.Win32.Filesystem.Path.Combine(tempDirectory, System.Guid.NewGuid().ToString());

            // Create the files with database and file sources
            Alphaleonis.Win32.Filesystem.File.WriteAllText(fileSystemScriptFullPath, node.FileSystemScript ?? "");
            // A null script is written as an empty file so WinMerge always gets both sides; the
            // file-system script is the left pane, labelled "Script", and the database script the
            // right, labelled "SQL Server".
            Alphaleonis.Win32.Filesystem.File.WriteAllText(databaseScriptFullPath, node.DatabaseScript ?? "");

            // Start winmerge
            System.Diagnostics.Process.Start(this.ParentWindow.Config.WinmergePath, "/e /u /wl /wr /dl \"Script\" /dr \"SQL Server\" \"" + fileSystemScriptFullPath + "\" \"" + databaseScriptFullPath + "\" ");
        }

        /// <summary>
        /// Cancels the menu when the click was not on a row, so the menu item's handler normally
        /// finds a row.
        /// </summary>
        private void RadContextMenu_Opening(object sender, RadRoutedEventArgs e)
        {
            // Check if the user has right-clicked on a row or on an empty space
            if (((RadContextMenu)sender).GetClickedElement<GridViewRowItem>() == null)
                e.Handled = true; // Stop the opening of the context menu
        }
    }
}

namespace Dalraren.Servantt.UI.Controls
{
    /// <summary>
    /// Grid filtering control whose only added behaviour is closing the popup that hosts it once a
    /// filter is applied or cleared.
    /// </summary>
    public class FilteringControl : Telerik.Windows.Controls.GridView.FilteringControl
    {

        /// <summary>
        /// Passes the column through to the Telerik base control unchanged.
        /// </summary>
        public FilteringControl( Telerik.Windows.Controls.GridViewColumn column )
          : base( column )
        {
        }

        public FilteringControl() { }

        /// <summary>
        /// The base call applies the filter first, so the popup closes only after the grid has been
        /// filtered.
        /// </summary>
        protected override void OnApplyFilter()
        {
            base.OnApplyFilter();

            // check if the control is in a Popup's visual tree and close it
            var popup = this.ParentOfType<System.Windows.Controls.Primitives.Popup>();
            // The lookup returns null when the control is not hosted inside a popup, and then
            // nothing is closed.
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }

        /// <summary>
        /// Clears the filter through the base control, then closes the hosting popup in the same
        /// way as OnApplyFilter.
        /// </summary>
        protected override void OnClearFilter()
        {
            base.OnClearFilter();

            // check if the control is in a Popup's visual tree and close it
            var popup = this.ParentOfType<System.Windows.Controls.Primitives.Popup>();
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }
    }
}
