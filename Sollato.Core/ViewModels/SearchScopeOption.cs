/*
 * Immutable record pairing a display label with a SearchScope; equality compares both values.
 */
using Sollato.Core.Search;

namespace Sollato.Core.ViewModels;

public sealed record SearchScopeOption(string Label, SearchScope Scope);
