// Replacement for Microsoft.WindowsAPICodePack's CommonOpenFileDialog, which no package registry
// here serves: only what the view model calls, shown through the framework's own file and folder
// dialogs.
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog
    {
        /// <summary>
        /// True picks a folder instead of a file.
        /// </summary>
        public bool IsFolderPicker { get; set; }

        /// <summary>
        /// The file or folder picked.
        /// </summary>
        public string FileName { get; private set; }

        public CommonFileDialogResult ShowDialog()
        {
            if (IsFolderPicker)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return CommonFileDialogResult.Cancel;
                    }
                    FileName = dialog.SelectedPath;
                }
            }
            else
            {
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    if (dialog.ShowDialog() != DialogResult.OK)
                    {
                        return CommonFileDialogResult.Cancel;
                    }
                    FileName = dialog.FileName;
                }
            }
            return CommonFileDialogResult.Ok;
        }
    }
}
