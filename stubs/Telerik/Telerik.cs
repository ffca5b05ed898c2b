// Stand-in for Telerik UI for WPF, which no registry serves here. Only the types and members that
// Dalraren.Servantt.UI uses, built on WPF's own controls: the ribbon is a tab control of button
// rows, the docking control a dock panel of pane groups (tab controls), the grid a DataGrid that
// applies its filter descriptors, the context menu a ContextMenu that knows the row it was opened on.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Windows;
using Telerik.Windows.Controls.Docking;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Docking")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.GridView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Data")]

namespace Telerik.Windows
{
    public class RadRoutedEventArgs : RoutedEventArgs
    {
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>
    /// The ribbon: one tab per RadRibbonTab.
    /// </summary>
    public class RadRibbonView : TabControl
    {
    }

    /// <summary>
    /// A ribbon tab shows its groups side by side.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public class RadRibbonTab : TabItem
    {
        private readonly StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };

        public RadRibbonTab()
        {
            Content = row;
        }

        public UIElementCollection Children => row.Children;
    }

    /// <summary>
    /// A ribbon group is a captioned box of controls side by side.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public class RadRibbonGroup : GroupBox
    {
        private readonly StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };

        public RadRibbonGroup()
        {
            Content = row;
            Margin = new Thickness(2);
        }

        public UIElementCollection Children => row.Children;
    }

    public class RadRibbonButton : Button
    {
        public string Text { get => Content as string; set => Content = value; }
    }

    public class RadToggleButton : ToggleButton
    {
    }

    public class RadRibbonToggleButton : RadToggleButton
    {
        public string Text { get => Content as string; set => Content = value; }
    }

    /// <summary>
    /// A click runs the main action; the drop-down content (a RadContextMenu) opens on a right click.
    /// </summary>
    public class RadRibbonSplitButton : Button
    {
        public string Text { get => Content as string; set => Content = value; }

        public object DropDownContent { get => ContextMenu; set => ContextMenu = value as ContextMenu; }
    }

    /// <summary>
    /// Attached to an element through RadContextMenu.ContextMenu, it remembers what was right-clicked
    /// so GetClickedElement can find the row under the mouse, and lets Opening cancel the menu.
    /// </summary>
    public class RadContextMenu : ContextMenu
    {
        public static new readonly DependencyProperty ContextMenuProperty = DependencyProperty.RegisterAttached(
            "ContextMenu", typeof(RadContextMenu), typeof(RadContextMenu), new PropertyMetadata(null, OnContextMenuChanged));

        public static RadContextMenu GetContextMenu(DependencyObject element) => (RadContextMenu)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, RadContextMenu value) => element.SetValue(ContextMenuProperty, value);

        private DependencyObject clickedElement;

        public event EventHandler<RadRoutedEventArgs> Opening;

        private static void OnContextMenuChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (FrameworkElement)d;
            var menu = (RadContextMenu)e.NewValue;
            element.ContextMenu = menu;
            element.PreviewMouseRightButtonDown += (s, args) => menu.clickedElement = args.OriginalSource as DependencyObject;
            element.ContextMenuOpening += (s, args) =>
            {
                var opening = new RadRoutedEventArgs { RoutedEvent = args.RoutedEvent };
                menu.Opening?.Invoke(menu, opening);
                args.Handled = opening.Handled;
            };
        }

        /// <summary>
        /// The nearest T at or above the element that was right-clicked, or null.
        /// </summary>
        public T GetClickedElement<T>() where T : DependencyObject
        {
            var current = clickedElement;
            while (current != null && !(current is T))
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            return (T)current;
        }
    }

    /// <summary>
    /// Its Click hands RadRoutedEventArgs to the handler.
    /// </summary>
    public class RadMenuItem : MenuItem
    {
        public new event EventHandler<RadRoutedEventArgs> Click;

        protected override void OnClick()
        {
            base.OnClick();
            Click?.Invoke(this, new RadRoutedEventArgs { RoutedEvent = ClickEvent });
        }
    }

    /// <summary>
    /// Split containers dock to their InitialPosition with a fixed width (left) or height (bottom);
    /// those without one and the DocumentHost share the space left in the middle. Close is raised
    /// when the user closes a pane.
    /// </summary>
    public class RadDocking : DockPanel
    {
        public static readonly RoutedEvent CloseEvent = EventManager.RegisterRoutedEvent(
            "Close", RoutingStrategy.Bubble, typeof(EventHandler<StateChangeEventArgs>), typeof(RadDocking));

        public object DocumentHost { get; set; }

        public event EventHandler<StateChangeEventArgs> Close;

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            var middle = new UniformGrid { Rows = 1 };
            foreach (var element in Children.OfType<UIElement>().ToList())
            {
                var container = element as RadSplitContainer;
                var position = container?.InitialPosition;
                if (position == null)
                {
                    Children.Remove(element);
                    middle.Children.Add(element);
                }
                else if (position == DockState.DockedLeft)
                {
                    SetDock(container, Dock.Left);
                    container.Width = 250;
                }
                else
                {
                    SetDock(container, Dock.Bottom);
                    container.Height = 200;
                }
            }
            if (DocumentHost is UIElement host)
                middle.Children.Add(host);
            Children.Add(middle);
        }

        internal void OnClose(RadPane pane)
        {
            var args = new StateChangeEventArgs(new[] { pane });
            Close?.Invoke(this, args);
            if (!args.Handled)
                pane.IsHidden = true;
        }
    }

    /// <summary>
    /// Lays its pane groups out one after the other, the last one filling the rest.
    /// </summary>
    public class RadSplitContainer : DockPanel
    {
        public DockState? InitialPosition { get; set; }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            foreach (UIElement element in Children)
                SetDock(element, Orientation == Orientation.Vertical ? Dock.Top : Dock.Left);
        }
    }

    /// <summary>
    /// The panes of a group are its tabs.
    /// </summary>
    public class RadPaneGroup : TabControl
    {
        public RadPaneGroup()
        {
            MinWidth = 150;
            MinHeight = 100;
        }

        public void AddItem(RadPane pane, DockPosition position)
        {
            Items.Add(pane);
        }
    }

    /// <summary>
    /// A tab of its group. A hidden pane loses its tab, and a group with no shown pane is collapsed.
    /// Its menu (a right click on the tab) holds Close while the user may close it and the menu
    /// template has not been taken away.
    /// </summary>
    public class RadPane : TabItem
    {
        private readonly MenuItem closeItem = new MenuItem { Header = "Close" };
        private bool isHidden;

        public RadPane()
        {
            closeItem.Click += (s, e) => FindDocking()?.OnClose(this);
            ContextMenu = new ContextMenu { Items = { closeItem } };
        }

        public bool IsHidden
        {
            get => isHidden;
            set
            {
                isHidden = value;
                Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                if (Parent is RadPaneGroup group)
                    group.Visibility = group.Items.OfType<RadPane>().All(x => x.IsHidden) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool IsActive { get => IsSelected; set => IsSelected = value; }

        public bool CanFloat { get; set; } = true;

        public bool CanUserClose { get => closeItem.IsEnabled; set => closeItem.IsEnabled = value; }

        private DataTemplate contextMenuTemplate;

        public DataTemplate ContextMenuTemplate
        {
            get => contextMenuTemplate;
            set
            {
                contextMenuTemplate = value;
                ContextMenu = value?.LoadContent() as ContextMenu;
            }
        }

        private RadDocking FindDocking()
        {
            DependencyObject current = this;
            while (current != null && !(current is RadDocking))
                current = LogicalTreeHelper.GetParent(current) ?? VisualTreeHelper.GetParent(current);
            return (RadDocking)current;
        }
    }

    /// <summary>
    /// Shows its ItemsSource through a DataGrid. The rows are GridViewRowItems, and every filter
    /// descriptor must match for a row to show; adding one applies the filters again.
    /// </summary>
    public class RadGridView : DataGrid
    {
        public RadGridView()
        {
            FilterDescriptors.CollectionChanged += (s, e) =>
            {
                // A view in the middle of an edit cannot be filtered again.
                CommitEdit(DataGridEditingUnit.Row, true);
                Items.Filter = item => FilterDescriptors.All(x => x.Matches(item));
            };
        }

        public ObservableCollection<FilterDescriptor> FilterDescriptors { get; } = new ObservableCollection<FilterDescriptor>();

        /// <summary>
        /// There is no grouping here, so there is no group panel to show.
        /// </summary>
        public bool ShowGroupPanel { get; set; }

        public bool CanUserInsertRows { get => CanUserAddRows; set => CanUserAddRows = value; }

        protected override DependencyObject GetContainerForItemOverride() => new GridViewRowItem();
    }

    public class GridViewColumn : DataGridTemplateColumn
    {
    }

    /// <summary>
    /// Shows its CellTemplate, or else the text of DataMemberBinding.
    /// </summary>
    public class GridViewDataColumn : GridViewColumn
    {
        private Binding dataMemberBinding;

        public Binding DataMemberBinding
        {
            get => dataMemberBinding;
            set
            {
                dataMemberBinding = value;
                SortMemberPath = value?.Path?.Path;
            }
        }

        /// <summary>
        /// Filtering goes through the grid's FilterDescriptors only, so this is kept for the markup.
        /// </summary>
        public bool IsFilterable { get; set; } = true;

        public bool IsSortable { get => CanUserSort; set => CanUserSort = value; }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null || DataMemberBinding == null)
                return base.GenerateElement(cell, dataItem);
            var text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, DataMemberBinding);
            return text;
        }
    }

    public static class ParentOfTypeExtensions
    {
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return (T)parent;
        }
    }
}

namespace Telerik.Windows.Controls.Docking
{
    public enum DockPosition
    {
        Left,
        Top,
    }

    public enum DockState
    {
        DockedLeft,
        DockedBottom,
    }

    public class StateChangeEventArgs : RoutedEventArgs
    {
        public StateChangeEventArgs(IEnumerable<RadPane> panes)
            : base(RadDocking.CloseEvent)
        {
            Panes = panes;
        }

        public IEnumerable<RadPane> Panes { get; }
    }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewRowItem : DataGridRow
    {
    }

    /// <summary>
    /// The filter editor of a column. Applying and clearing are left to the subclass.
    /// </summary>
    public class FilteringControl : Control
    {
        public FilteringControl()
        {
        }

        public FilteringControl(GridViewColumn column)
        {
            Column = column;
        }

        public GridViewColumn Column { get; }

        protected virtual void OnApplyFilter()
        {
        }

        protected virtual void OnClearFilter()
        {
        }
    }
}

namespace Telerik.Windows.Data
{
    public enum FilterOperator
    {
        IsEqualTo,
    }

    /// <summary>
    /// Compares the item's Member property with Value as invariant text, ignoring case, so a bool
    /// property matches "True".
    /// </summary>
    public class FilterDescriptor
    {
        public string Member { get; set; }

        public FilterOperator Operator { get; set; }

        public object Value { get; set; }

        internal bool Matches(object item)
        {
            var value = item?.GetType().GetProperty(Member)?.GetValue(item);
            return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), Convert.ToString(Value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
        }
    }
}
