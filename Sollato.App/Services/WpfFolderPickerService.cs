/*
 * Shows the WPF OpenFolderDialog and returns the chosen folder path, or null when the dialog is
 * cancelled or closed.
 */
using Microsoft.Win32;
using Sollato.Core.Services;

namespace Sollato.App.Services;

public sealed class WpfFolderPickerService : IFolderPickerService
{
    public string? PickFolder()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "監視するフォルダを選択",
        };

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
