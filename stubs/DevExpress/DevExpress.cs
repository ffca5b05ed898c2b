// Stand-in for DevExpress WPF, which no registry serves here. Only the types and members that
// Dalraren.Servantt.UI uses (all in its deployment and explorer screens), built on WPF's own
// controls: the tab control is a TabControl, the layout control stacks and labels its items, the
// tree list is a TreeView whose nodes follow ChildNodesPath and raise NodeExpanded, and its
// drag-drop manager hands the dragged node to Drop.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Utils;
using DevExpress.Xpf.Grid.DragDrop;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/layoutcontrol", "DevExpress.Xpf.LayoutControl")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/grid", "DevExpress.Xpf.Grid")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/bars", "DevExpress.Xpf.Bars")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI.Interactivity")]

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        True,
        False,
        Default,
    }
}

namespace DevExpress.Xpf.Core
{
    public class DXTabControl : TabControl
    {
    }

    public class DXTabItem : TabItem
    {
    }
}

namespace DevExpress.Xpf.Docking.Base
{
    public class SelectedItemChangedEventArgs : EventArgs
    {
    }
}

namespace DevExpress.Xpf.LayoutControl
{
    public enum LayoutGroupView
    {
        Group,
        GroupBox,
    }

    public class LayoutControl : StackPanel
    {
    }

    /// <summary>
    /// A captioned box that stacks its items; a plain group shows no border.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public class LayoutGroup : GroupBox
    {
        private readonly StackPanel panel = new StackPanel();

        public LayoutGroup()
        {
            Content = panel;
        }

        public UIElementCollection Children => panel.Children;

        public Orientation Orientation { get => panel.Orientation; set => panel.Orientation = value; }

        public LayoutGroupView View
        {
            get => BorderThickness.Left > 0 ? LayoutGroupView.GroupBox : LayoutGroupView.Group;
            set => BorderThickness = new Thickness(value == LayoutGroupView.GroupBox ? 1 : 0);
        }
    }

    /// <summary>
    /// Its Label to the left of its content.
    /// </summary>
    public class LayoutItem : ContentControl
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(nameof(Label), typeof(object), typeof(LayoutItem));

        static LayoutItem()
        {
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            var label = new FrameworkElementFactory(typeof(ContentPresenter));
            label.SetValue(DockPanel.DockProperty, Dock.Left);
            label.SetValue(MarginProperty, new Thickness(0, 0, 5, 0));
            label.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(LabelProperty));
            panel.AppendChild(label);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            TemplateProperty.OverrideMetadata(typeof(LayoutItem), new FrameworkPropertyMetadata(new ControlTemplate(typeof(LayoutItem)) { VisualTree = panel }));
        }

        public object Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    }
}

namespace DevExpress.Xpf.Bars
{
    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarButtonItem item)
        {
            Item = item;
        }

        public BarButtonItem Item { get; }
    }

    public class BarButtonItem : FrameworkContentElement
    {
        public object Content { get; set; }

        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal void OnItemClick() => ItemClick?.Invoke(this, new ItemClickEventArgs(this));
    }
}

namespace DevExpress.Mvvm.UI.Interactivity
{
    public abstract class Behavior : DependencyObject
    {
        public DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        protected virtual void OnAttached()
        {
        }
    }

    public class BehaviorCollection : ObservableCollection<Behavior>
    {
        internal DependencyObject Owner;

        protected override void InsertItem(int index, Behavior item)
        {
            base.InsertItem(index, item);
            item.Attach(Owner);
        }
    }

    /// <summary>
    /// Behaviors attached to an element; each is attached as it is added.
    /// </summary>
    public static class Interaction
    {
        public static readonly DependencyProperty BehaviorsProperty = DependencyProperty.RegisterAttached(
            "ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject element)
        {
            var behaviors = (BehaviorCollection)element.GetValue(BehaviorsProperty);
            if (behaviors == null)
            {
                behaviors = new BehaviorCollection { Owner = element };
                element.SetValue(BehaviorsProperty, behaviors);
            }
            return behaviors;
        }
    }
}

namespace DevExpress.Xpf.Grid.DragDrop
{
    public enum DropTargetType
    {
        InsertRowsBefore,
        InsertRowsAfter,
        InsertRowsIntoNode,
    }

    public class TreeListDropEventArgs : EventArgs
    {
        public TreeListDropEventArgs(TreeListNode targetNode, IEnumerable draggedRows, DropTargetType dropTargetType)
        {
            TargetNode = targetNode;
            DraggedRows = draggedRows;
            DropTargetType = dropTargetType;
        }

        public TreeListNode TargetNode { get; }

        public IEnumerable DraggedRows { get; }

        public DropTargetType DropTargetType { get; }

        public bool Handled { get; set; }
    }
}

namespace DevExpress.Xpf.Grid
{
    public enum TreeDerivationMode
    {
        Selfreference,
        ChildNodesSelector,
    }

    public interface IChildNodesSelector
    {
        IEnumerable SelectChildren(object item);
    }

    public enum NodeChangeType
    {
        Add,
        Remove,
    }

    public class TreeListNodeEventArgs : EventArgs
    {
        public TreeListNodeEventArgs(TreeListNode node)
        {
            Node = node;
        }

        public TreeListNode Node { get; }
    }

    public class TreeListNodeChangedEventArgs : TreeListNodeEventArgs
    {
        public TreeListNodeChangedEventArgs(TreeListNode node, NodeChangeType changeType) : base(node)
        {
            ChangeType = changeType;
        }

        public NodeChangeType ChangeType { get; }
    }

    /// <summary>
    /// Chooses the image shown before a node.
    /// </summary>
    public abstract class TreeListNodeImageSelector
    {
        public abstract ImageSource Select(TreeListNode node);
    }

    public class TreeListColumn
    {
        public string FieldName { get; set; }
    }

    /// <summary>
    /// A row of the tree: its content, its child nodes and the TreeViewItem that shows them. A node
    /// whose expand button is set visible shows it even before it has children.
    /// </summary>
    public class TreeListNode
    {
        private readonly TreeViewItem placeholder = new TreeViewItem();
        private DefaultBoolean isExpandButtonVisible = DefaultBoolean.Default;

        public TreeListNode(object content)
        {
            Content = content;
            Item = new TreeViewItem { Tag = this };
            Item.Loaded += (s, e) =>
            {
                if (Item.Header == null)
                    Item.Header = TreeListView.Find(Item)?.MakeHeader(this);
            };
            Nodes.CollectionChanged += (s, e) => Refresh();
        }

        public object Content { get; }

        public TreeListNode ParentNode { get; private set; }

        public ObservableCollection<TreeListNode> Nodes { get; } = new ObservableCollection<TreeListNode>();

        public DefaultBoolean IsExpandButtonVisible
        {
            get => isExpandButtonVisible;
            set
            {
                isExpandButtonVisible = value;
                Refresh();
            }
        }

        internal TreeViewItem Item { get; }

        private void Refresh()
        {
            Item.Items.Clear();
            foreach (var node in Nodes)
            {
                node.ParentNode = this;
                Item.Items.Add(node.Item);
            }
            if (Nodes.Count == 0 && IsExpandButtonVisible == DefaultBoolean.True)
                Item.Items.Add(placeholder);
        }
    }

    /// <summary>
    /// Shows the nodes of its TreeListControl in a TreeView: each node shows the first column's
    /// field of its content, after the image its selector gives. With ChildNodesSelector derivation
    /// a node's children are the items of its content's ChildNodesPath collection, kept in step
    /// with it. The row menu holds RowCellMenuCustomizations.
    /// </summary>
    public class TreeListView : ContentControl
    {
        private readonly TreeView tree = new TreeView();

        public TreeListView()
        {
            Content = tree;
            tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler((s, e) =>
            {
                if (((FrameworkElement)e.OriginalSource).Tag is TreeListNode node)
                    NodeExpanded?.Invoke(this, new TreeListNodeEventArgs(node));
            }));
            Nodes.CollectionChanged += (s, e) =>
            {
                tree.Items.Clear();
                foreach (var node in Nodes)
                    tree.Items.Add(node.Item);
                foreach (TreeListNode node in e.NewItems ?? new TreeListNode[0])
                    NodeChanged?.Invoke(this, new TreeListNodeChangedEventArgs(node, NodeChangeType.Add));
                foreach (TreeListNode node in e.OldItems ?? new TreeListNode[0])
                    NodeChanged?.Invoke(this, new TreeListNodeChangedEventArgs(node, NodeChangeType.Remove));
            };
            RowCellMenuCustomizations.CollectionChanged += (s, e) =>
            {
                tree.ContextMenu = new ContextMenu();
                foreach (var barItem in RowCellMenuCustomizations)
                {
                    var menuItem = new MenuItem { Header = barItem.Content };
                    menuItem.Click += (sender, args) => barItem.OnItemClick();
                    tree.ContextMenu.Items.Add(menuItem);
                }
            };
        }

        internal TreeListControl Owner;

        public TreeDerivationMode TreeDerivationMode { get; set; }

        public string ChildNodesPath { get; set; }

        public bool ShowNodeImages { get; set; }

        /// <summary>
        /// The tree always takes the width it is given.
        /// </summary>
        public bool AutoWidth { get; set; }

        public TreeListNodeImageSelector NodeImageSelector { get; set; }

        public ObservableCollection<Bars.BarButtonItem> RowCellMenuCustomizations { get; } = new ObservableCollection<Bars.BarButtonItem>();

        public ObservableCollection<TreeListNode> Nodes { get; } = new ObservableCollection<TreeListNode>();

        public event EventHandler<TreeListNodeChangedEventArgs> NodeChanged;

        public event EventHandler<TreeListNodeEventArgs> NodeExpanded;

        internal static TreeListView Find(DependencyObject element)
        {
            while (element != null && !(element is TreeListView))
                element = VisualTreeHelper.GetParent(element);
            return (TreeListView)element;
        }

        internal static TreeListNode NodeOf(object element)
        {
            var current = element as DependencyObject;
            while (current != null && !(current is TreeViewItem item && item.Tag is TreeListNode))
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            return (TreeListNode)((TreeViewItem)current)?.Tag;
        }

        /// <summary>
        /// The items are read once, when the view is set or ItemsSource is assigned. Unlike
        /// DevExpress, the stub does not follow later changes to a top-level observable collection;
        /// only ChildNodesPath collections are tracked.
        /// </summary>
        internal void Load(IEnumerable items)
        {
            Nodes.Clear();
            foreach (var item in items ?? new object[0])
                Nodes.Add(CreateNode(item));
        }

        private TreeListNode CreateNode(object content)
        {
            var node = new TreeListNode(content);
            // In Selfreference mode, or when ChildNodesPath is null, a node gets no children here,
            // so such a list shows flat, whereas DevExpress builds the hierarchy itself.
            if (TreeDerivationMode != TreeDerivationMode.ChildNodesSelector || ChildNodesPath == null)
                return node;
            var children = content?.GetType().GetProperty(ChildNodesPath)?.GetValue(content) as IEnumerable;
            if (children == null)
                return node;
            foreach (var child in children)
                node.Nodes.Add(CreateNode(child));
            if (children is INotifyCollectionChanged observable)
                observable.CollectionChanged += (s, e) =>
                {
                    // Stale nodes are removed by comparing contents, and each new item is appended
                    // at the end whatever its index in the source. Unlike DevExpress, the node
                    // order can therefore drift from the collection's order after inserts.
                    foreach (var removed in node.Nodes.Where(x => !children.Cast<object>().Contains(x.Content)).ToList())
                        node.Nodes.Remove(removed);
                    foreach (var added in e.NewItems ?? new object[0])
                        node.Nodes.Add(CreateNode(added));
                };
            return node;
        }

        internal object MakeHeader(TreeListNode node)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            var image = ShowNodeImages ? NodeImageSelector?.Select(node) : null;
            if (image != null)
                header.Children.Add(new Image { Source = image, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
            var text = new TextBlock();
            var field = Owner?.Columns.FirstOrDefault()?.FieldName;
            if (field != null)
                text.SetBinding(TextBlock.TextProperty, new Binding(field) { Source = node.Content });
            else
                text.Text = Convert.ToString(node.Content);
            header.Children.Add(text);
            return header;
        }
    }

    /// <summary>
    /// A tree of rows built from ItemsSource and shown by its View.
    /// </summary>
    public class TreeListControl : ContentControl
    {
        private TreeListView view;
        private IEnumerable itemsSource;

        public ObservableCollection<TreeListColumn> Columns { get; } = new ObservableCollection<TreeListColumn>();

        public TreeListView View
        {
            get => view;
            set
            {
                view = value;
                view.Owner = this;
                Content = view;
                view.Load(itemsSource);
            }
        }

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                itemsSource = value;
                view?.Load(value);
            }
        }

        /// <summary>
        /// The tree shows each change as it comes, so a batch needs no bracketing.
        /// </summary>
        public void BeginDataUpdate()
        {
        }

        public void EndDataUpdate()
        {
        }
    }

    /// <summary>
    /// Lets the nodes of its tree list be dragged onto other tree list nodes; the drop hands the
    /// dragged node and the node under the mouse to Drop.
    /// </summary>
    public class TreeListDragDropManager : Behavior
    {
        public event EventHandler<TreeListDropEventArgs> Drop;

        protected override void OnAttached()
        {
            var control = (UIElement)AssociatedObject;
            control.AllowDrop = true;
            control.PreviewMouseMove += (s, e) =>
            {
                var node = TreeListView.NodeOf(e.OriginalSource);
                if (e.LeftButton == MouseButtonState.Pressed && node != null)
                    System.Windows.DragDrop.DoDragDrop(control, new DataObject(typeof(TreeListNode), node), DragDropEffects.Move);
            };
            control.Drop += (s, e) =>
            {
                if (!(e.Data.GetData(typeof(TreeListNode)) is TreeListNode dragged))
                    return;
                // Every drop is reported as InsertRowsIntoNode. TargetNode is null when nothing
                // under the pointer is a node. Unlike DevExpress, which reports before or after by
                // pointer position and moves the rows itself unless the handler sets Handled,
                // nothing is moved here whatever Handled is.
                var args = new TreeListDropEventArgs(TreeListView.NodeOf(e.OriginalSource), new[] { dragged }, DropTargetType.InsertRowsIntoNode);
                Drop?.Invoke(this, args);
                e.Handled = args.Handled;
            };
        }
    }
}
