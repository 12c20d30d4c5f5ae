/*
 * Contract an app uses to update itself: check for a newer release, download it while reporting
 * progress, then prepare it for applying.
 */
namespace Ixvidor.Updater.Internal;

public interface IUpdaterProvider
{
    bool IsInstalled { get; }

    string? CurrentVersion { get; }

    Task<UpdateRelease?> CheckAsync(CancellationToken cancellationToken = default);

    Task DownloadAsync(
        UpdateRelease update,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);

    void PrepareApply(UpdateRelease update, bool restart);
}
