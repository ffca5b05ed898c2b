// Stand-in for Microsoft.WindowsAPICodePack's CommonOpenFileDialog, which no registry serves here.
// It hands on to the dialogs .NET Framework has: FolderBrowserDialog when IsFolderPicker, else
// OpenFileDialog. The shell-only options (recent list, places list, non-file items) have no
// counterpart there and are kept only.
using System.IO;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel,
    }

    public class CommonOpenFileDialog
    {
        public string Title { get; set; }

        public bool IsFolderPicker { get; set; }

        public string InitialDirectory { get; set; }

        public string DefaultDirectory { get; set; }

        public bool AddToMostRecentlyUsedList { get; set; } = true;

        public bool AllowNonFileSystemItems { get; set; }

        public bool EnsureFileExists { get; set; }

        public bool EnsurePathExists { get; set; }

        public bool EnsureReadOnly { get; set; }

        public bool EnsureValidNames { get; set; }

        public bool Multiselect { get; set; }

        public bool ShowPlacesList { get; set; } = true;

        public bool RestoreDirectory { get; set; }

        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            var start = Directory.Exists(InitialDirectory) ? InitialDirectory : DefaultDirectory;
            if (IsFolderPicker)
            {
                // Multiselect and the Ensure options are not passed to FolderBrowserDialog,
                // whereas the real dialog applies them to folder picking too.
                using (var dialog = new FolderBrowserDialog { Description = Title, SelectedPath = start ?? "" })
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                        return CommonFileDialogResult.Cancel;
                    FileName = dialog.SelectedPath;
                    return CommonFileDialogResult.Ok;
                }
            }
            using (var dialog = new OpenFileDialog
            {
                Title = Title,
                InitialDirectory = start,
                Multiselect = Multiselect,
                CheckFileExists = EnsureFileExists,
                CheckPathExists = EnsurePathExists,
                ReadOnlyChecked = EnsureReadOnly,
                ValidateNames = EnsureValidNames,
                RestoreDirectory = RestoreDirectory,
            })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                    return CommonFileDialogResult.Cancel;
                // With Multiselect only the first chosen file reaches FileName, as this stub keeps
                // no FileNames list like the real class.
                FileName = dialog.FileName;
                return CommonFileDialogResult.Ok;
            }
        }
    }
}
