using System.Windows.Forms;

namespace Utils
{
    /// <summary>
    /// Asks the user for a folder. After ShowDialog returns true, FileName holds the chosen folder.
    /// </summary>
    public class FolderSelectDialog
    {
        public string Title { get; set; } = "";

        public string FileName { get; private set; } = "";

        public bool ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title;
                dialog.ShowNewFolderButton = true;

                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                FileName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
