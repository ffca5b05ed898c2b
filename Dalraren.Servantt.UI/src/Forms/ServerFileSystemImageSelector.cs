using System.Windows.Media;
using DevExpress.Xpf.Grid;

namespace Dalraren.Servantt.UI.Forms.ServerFileSystem
{
    /// <summary>
    /// The explorer trees' node icons, by the node's type, as HeaderToImageConverter maps them.
    /// </summary>
    public class ServerFileSystemImageSelector : TreeListNodeImageSelector
    {
        public override ImageSource Select(TreeListNode node)
        {
            var tag = (object)(node.Content as RepositoryExplorerTreeViewViewModel)?.Tag ?? (node.Content as ServerExplorerTreeViewViewModel)?.Tag;
            return HeaderToImageConverter.Instance.Convert(tag, typeof(ImageSource), null, null) as ImageSource;
        }
    }
}
