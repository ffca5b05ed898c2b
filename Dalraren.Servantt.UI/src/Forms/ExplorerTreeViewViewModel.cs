/*
 * Provides view-model nodes for two explorer trees, one over repository nodes and one over server
 * nodes, built on a shared generic base. The self-referencing TSelf parameter types Children and
 * Parent as the concrete node class, so a tree holds only one kind. A node takes its starting name
 * from the wrapped node; children are added, then Initialize links them back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Dalraren.Servantt.Common.WebServiceDTO;

namespace Dalraren.Servantt.UI.Forms
{
    /// <summary>
    /// A node of an explorer tree: the web service's node in Tag, a name that notifies, and the
    /// children, loaded once (ChildsLoaded). Initialize makes this node the Parent of its children.
    /// </summary>
    public abstract class ExplorerTreeViewViewModel<TTag, TSelf> : INotifyPropertyChanged where TSelf : ExplorerTreeViewViewModel<TTag, TSelf>
    {
        private string name;

        protected ExplorerTreeViewViewModel(TTag tag, string name)
        {
            Tag = tag;
            this.name = name;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TTag Tag { get; }

        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                // Only Name raises PropertyChanged here; Children notifies through
                // ObservableCollection, and Parent and ChildsLoaded do not notify.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
            }
        }

        public ObservableCollection<TSelf> Children { get; } = new ObservableCollection<TSelf>();

        public TSelf Parent { get; private set; }

        /// <summary>
        /// Only stored here; no member of this class reads or sets it.
        /// </summary>
        public bool ChildsLoaded { get; set; }

        public void AddChildren(TSelf child)
        {
            Children.Add(child);
        }

        /// <summary>
        /// Links only the children present at the call, so a child added later keeps a null Parent
        /// until Initialize runs again.
        /// </summary>
        public void Initialize()
        {
            foreach (var child in Children)
                child.Parent = (TSelf)this;
        }
    }

    public class RepositoryExplorerTreeViewViewModel : ExplorerTreeViewViewModel<RepositoryExplorerNode, RepositoryExplorerTreeViewViewModel>
    {
        public RepositoryExplorerTreeViewViewModel(RepositoryExplorerNode node) : base(node, node.Name)
        {
        }

        /// <summary>
        /// The placeholder child that gives an unloaded node its expand arrow.
        /// </summary>
        public static RepositoryExplorerTreeViewViewModel CreateLoadingDummy()
        {
            return new RepositoryExplorerTreeViewViewModel(new RepositoryExplorerNode { Name = "Loading..." });
        }
    }

    public class ServerExplorerTreeViewViewModel : ExplorerTreeViewViewModel<ServerExplorerNode, ServerExplorerTreeViewViewModel>
    {
        public ServerExplorerTreeViewViewModel(ServerExplorerNode node) : base(node, node.Name)
        {
        }

        public static ServerExplorerTreeViewViewModel CreateLoadingDummy()
        {
            return new ServerExplorerTreeViewViewModel(new ServerExplorerNode { Name = "Loading..." });
        }
    }
}
