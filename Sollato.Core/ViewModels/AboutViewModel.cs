/*
 * Exposes fixed about-screen text plus a version label that is read from the entry assembly on
 * every access.
 */
using System;
using System.Reflection;

namespace Sollato.Core.ViewModels;

public sealed class AboutViewModel
{
    public string AppName { get; } = "アリカ";
    public string Publisher { get; } = "架空工房";
    public string ContactEmail { get; } = "contact@sample-studio.example";

    public string VersionDisplay => $"バージョン {GetVersion()}";

    private static string GetVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version is not null ? version.ToString(3) : "不明";
    }
}
