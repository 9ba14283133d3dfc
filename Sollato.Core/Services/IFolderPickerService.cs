/*
 * Returns a folder path from a picker, or null.
 */
namespace Sollato.Core.Services;

public interface IFolderPickerService
{
    string? PickFolder();
}
