/*
 * Recognition languages. IOcrEngine methods default to Japanese.
 */
namespace Sollato.Core.Models;

public enum OcrLanguage
{
    Japanese,
    English,
}
