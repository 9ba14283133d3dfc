namespace Sollato.Core.ViewModels;

/// <summary>
/// バックフィル対象フォルダの選択肢(表示名とパスの接頭辞)。
/// </summary>
public sealed record BackfillFolderOption(string Label, string PathPrefix);
