/*
 * Fetches the signed patch channel for the active profile, verifies and validates it, then
 * prepares the release. When the download fails with a network, timeout or cancellation-type error
 * and the caller has not requested cancellation, it returns the newest cached release instead.
 */
namespace BetterRTNW;

public sealed partial class ReleaseClient
{
    public async Task<VerifiedRelease> GetLatestAsync(
        CancellationToken cancellationToken,
        Action<DownloadProgress>? downloadProgress = null)
    {
        try
        {
            ReportStatus($"Checking the latest {_profile.Id} patch release...");
            var envelope = await _transport.DownloadSignedEnvelopeAsync(
                _profile.ChannelPath,
                1024 * 1024,
                cancellationToken);
            // The signature is checked before validation, so Validate only ever sees a decoded,
            // verified channel.
            var channel = ChannelCodec.DecodeAndVerify<PatchChannel>(envelope);
            UpdateValidation.Validate(channel, _profile.Id);

            return await PrepareReleaseAsync(channel, cancellationToken, downloadProgress);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or TaskCanceledException or TimeoutException && !cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller requested fails the filter above and propagates unchanged,
            // so only network failures reach this fallback.
            ReportStatus("The update website is offline or unreachable. Checking the newest cached release...");

            VerifiedRelease cachedRelease;
            try
            {
                cachedRelease = ReadNewestCachedRelease();
            }
            catch (Exception cacheException) when (cacheException is DirectoryNotFoundException or FileNotFoundException
                or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // Cache read failures are wrapped so callers see one offline error with the cause
                // attached.
                throw new PatchOfflineException(
                    "The active patch website is offline or unreachable, and no verified cached patch pack is available.",
                    cacheException);
            }

            ReportStatus($"Verifying the newest offline {_profile.Id} patch release v{cachedRelease.Manifest.ReleaseVersion}...");
            return cachedRelease;
        }
    }
}
