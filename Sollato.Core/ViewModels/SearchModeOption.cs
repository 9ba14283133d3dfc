/*
 * Immutable record pairing a display label with a SearchMode; equality compares both values.
 */
using Sollato.Core.Search;

namespace Sollato.Core.ViewModels;

public sealed record SearchModeOption(string Label, SearchMode Mode);
