namespace Ixvidor.Updater.Internal;

/// <summary>
/// A release found by a check; ProviderState carries what the provider needs to download and
/// apply it.
/// </summary>
public sealed record UpdateRelease(
    string ReleaseId,
    string Version,
    long Size,
    string? NotesMarkdown,
    string? NotesHtml,
    bool IsDowngrade,
    bool Mandatory,
    object? ProviderState);
