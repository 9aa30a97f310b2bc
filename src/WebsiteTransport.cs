/*
 * Downloads files over HTTPS from one fixed download root. Every path passes ValidateRelativePath
 * and then Resolve. Redirects are switched off in the default handler and are also detected on
 * each response. Size limits are checked against Content-Length and again while reading.
 * DownloadBytesAsync buffers small metadata in memory, optionally bypassing caches.
 * DownloadFileAsync streams to a new file whose length must equal a signed size. Dispose releases
 * the one HttpClient.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security;

namespace BetterRTNW;

/// <summary>Folder names on the update website.</summary>
public static class StorageLayout
{
    /// <summary>
    /// Matches the first segment of the patcher artifact path that UpdateValidation expects.
    /// </summary>
    public const string Patcher = "patcher";
}

public sealed class WebsiteTransport : IDisposable
{
    /// <summary>
    /// Every request URI is built against this root and must stay under it.
    /// </summary>
    public static readonly Uri DownloadRoot = new("https://updates.example/downloads/", UriKind.Absolute);
    /// <summary>
    /// Uses three parts of the assembly version, or "0.0.0" when there is none.
    /// </summary>
    private static readonly string UserAgent = "BetterRTNW/" + (
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0");

    /// <summary>
    /// A single client is reused for all requests and disposed with the transport.
    /// </summary>
    private readonly HttpClient _http;

    public WebsiteTransport(HttpMessageHandler? handler = null)
    {
        // The default handler turns redirects off. A caller-supplied handler keeps its own
        // settings, but ValidateResponse still rejects a changed final URI.
        handler ??= new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(90),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
    }

    public async Task<byte[]> DownloadBytesAsync(
        string relativePath, int maximumBytes, bool noCache, CancellationToken cancellationToken)
    {
        var uri = Resolve(relativePath);
        // The cache-busting query is added after Resolve, which rejects any query in a path.
        if (noCache) uri = AddCacheBuster(uri);
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (noCache)
        {
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true,
            };
        }
        // Reading only the headers first lets the size checks run before the body is pulled.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        ValidateResponse(response, uri);
        // Content-Length may be missing, so the read loop enforces the limit as well.
        if (
            response.Content.Headers.ContentLength is { } length
            && length > maximumBytes)
        {
            throw new SecurityException("Downloaded metadata is too large.");
        }

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            // The check runs before writing, so the buffer never exceeds the limit. Example: with
            // a limit of 1000, 990 bytes held and 32 more read, it throws.
            if (output.Length + read > maximumBytes)
                throw new SecurityException("Downloaded metadata is too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    /// <summary>
    /// A signed channel is always fetched fresh, so a cache never serves an older release.
    /// </summary>
    public Task<byte[]> DownloadSignedEnvelopeAsync(
        string relativePath, int maximumBytes, CancellationToken cancellationToken) =>
        DownloadBytesAsync(relativePath, maximumBytes, noCache: true, cancellationToken);

    /// <summary>
    /// The relative path of a named channel, in the layout ClientProfile.ChannelPath uses.
    /// </summary>
    public string NamedChannelUri(string name) => name + "/channel.json";

    public async Task DownloadFileAsync(
        string relativePath, string destination, long expectedSize,
        long maximumBytes, CancellationToken cancellationToken,
        Action<DownloadProgress>? progress = null)
    {
        // The signed size must be between 1 and maximumBytes.
        if (expectedSize <= 0 || expectedSize > maximumBytes)
            throw new InvalidDataException("The expected download size is invalid.");
        var uri = Resolve(relativePath);
        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        ValidateResponse(response, uri);
        // A declared length must equal the signed size exactly.
        if (response.Content.Headers.ContentLength is { } contentLength
            && contentLength != expectedSize)
        {
            throw new SecurityException("The download size does not match signed metadata.");
        }

        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // CreateNew throws if the destination already exists, so no existing file is overwritten.
        await using var output = new FileStream(
            destination, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            128 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough);
        var buffer = new byte[128 * 1024];
        long total = 0;
        // The first report is 0 of the expected size, so listeners start before any data arrives.
        progress?.Invoke(new DownloadProgress(0, expectedSize));
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            total += read;
            if (total > expectedSize || total > maximumBytes)
                throw new SecurityException("The download exceeded its signed size.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            progress?.Invoke(new DownloadProgress(total, expectedSize));
        }
        await output.FlushAsync(cancellationToken);
        // Flush(true) also flushes operating-system buffers to disk.
        output.Flush(true);
        // Catches a stream that ends before the signed size.
        if (total != expectedSize)
            throw new SecurityException("The download size does not match signed metadata.");
    }

    public static Uri Resolve(string relativePath)
    {
        ValidateRelativePath(relativePath);
        var uri = new Uri(DownloadRoot, relativePath);
        // The checks apply to the combined URI: same host, port 443, a path under the root, and no
        // user info, query or fragment.
        if (uri.Scheme != Uri.UriSchemeHttps
            || uri.Port != 443
            || !uri.Host.Equals(DownloadRoot.Host, StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.StartsWith(DownloadRoot.AbsolutePath, StringComparison.Ordinal)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new SecurityException("The update URL is outside the trusted download root.");
        }
        return uri;
    }

    private static Uri AddCacheBuster(Uri uri)
    {
        // A fresh 32-hex-digit GUID per call makes each URI unique to any cache.
        return new UriBuilder(uri) { Query = "cacheBust=" + Guid.NewGuid().ToString("N") }.Uri;
    }

    public static void ValidateRelativePath(string relativePath)
    {
        // Absolute, backslash, drive-style, query and fragment forms are rejected before
        // splitting.
        if (string.IsNullOrWhiteSpace(relativePath) || relativePath.StartsWith('/')
            || relativePath.Contains('\\') || relativePath.Contains(':')
            || relativePath.Contains('?') || relativePath.Contains('#'))
        {
            throw new InvalidDataException("An update path is invalid.");
        }
        // Each segment must be non-empty, not "." or "..", and use only ASCII letters, digits,
        // '-', '.' or '_'. Example: "a/../b" is rejected; "patcher/v1.2.3/BetterRTNW-win-x64.zip"
        // passes.
        if (relativePath.Split('/').Any(segment =>
            string.IsNullOrWhiteSpace(segment) || segment is "." or ".."
            || segment.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '.' and not '_')))
            throw new InvalidDataException("An update path is invalid.");
    }

    private static void ValidateResponse(HttpResponseMessage response, Uri requestedUri)
    {
        // A final request URI that differs from the requested one is treated as a redirect.
        if (response.RequestMessage?.RequestUri is not { } finalUri || finalUri != requestedUri)
            throw new SecurityException("The update request was redirected.");
        // Any non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
