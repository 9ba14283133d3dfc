/*
 * Preprocesses an image file and returns a path string.
 */
namespace Sollato.Core.Services.Preprocessing;

public interface IImagePreprocessor
{
    Task<string> PreprocessAsync(
        string inputImagePath,
        CancellationToken cancellationToken = default);
}
