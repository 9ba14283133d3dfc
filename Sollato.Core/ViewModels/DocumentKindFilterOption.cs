namespace Sollato.Core.ViewModels;

/// <summary>ドキュメント種別フィルタの選択肢。</summary>
public sealed record DocumentKindFilterOption(string Label, Indexing.DocumentKind? Kind);
