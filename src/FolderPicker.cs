using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;

namespace AzForgeSetup
{
    internal static class FolderPicker
    {
        /// <summary>
        /// Shows the framework's folder dialog owned by the given window; returns null when the
        /// user cancels. The dialog starts at initialDir only when that folder exists.
        /// </summary>
        public static string? PickFolder(Window owner, string title, string initialDir)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = title;
                dialog.ShowNewFolderButton = true;
                if (Directory.Exists(initialDir))
                    dialog.SelectedPath = initialDir;

                var result = dialog.ShowDialog(new OwnerHandle(new WindowInteropHelper(owner).Handle));
                return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        private sealed class OwnerHandle : System.Windows.Forms.IWin32Window
        {
            public OwnerHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }
}
