using System.Windows.Forms;

public static class ExplorerFolderPicker {
    /// <summary>
    /// Returns the chosen folder, or "" when the dialog is cancelled.
    /// </summary>
    public static string Select(IWin32Window owner, string initialFolder) {
        using (var dialog = new FolderBrowserDialog { Description = "选择任务总文件夹", SelectedPath = initialFolder })
            return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : "";
    }
}
