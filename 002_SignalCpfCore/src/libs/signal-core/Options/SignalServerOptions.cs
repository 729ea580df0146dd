/*
 * Holds server connection settings, resolving unset values from environment variables. The API and
 * storage URLs use, in order: an explicit init value, SIGNAL_SERVER_URL, then the profile's
 * built-in host. The profile is read from SIGNAL_SERVER_PROFILE when the object is created unless
 * it is set explicitly.
 */
namespace SignalCpf.Core.Options;

// Signal 服务器的连接设置。
// SIGNAL_SERVER_PROFILE：official（默认）/ staging / selfhosted；
// SIGNAL_SERVER_URL：聊天、REST、存储、CDN 与 SVR2 的共同地址（不设时用所选 profile 自己的地址；selfhosted 没有自己的地址）。
public sealed class SignalServerOptions
{
    public string DataDirectory { get; init; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SignalCpf");

    /// <summary>
    /// Matching trims and ignores case; empty or unknown values give Official.
    /// </summary>
    public SignalServerProfile Profile { get; init; } = ProfileFromEnvironment();

    /// <summary>
    /// The getters fall back on every read, so the environment variable is consulted each time
    /// rather than cached.
    /// </summary>
    private readonly string? _apiBaseUrl;
    private readonly string? _storageUrl;

    public string ApiBaseUrl
    {
        // SelfHosted with no SIGNAL_SERVER_URL yields an empty string.
        get => _apiBaseUrl ?? ServerUrlFromEnvironment() ?? DefaultApiBaseUrl(Profile);
        init => _apiBaseUrl = value;
    }

    public string? StorageUrl
    {
        // Null for SelfHosted when no server URL is set.
        get => _storageUrl ?? ServerUrlFromEnvironment() ?? DefaultStorageUrl(Profile);
        init => _storageUrl = value;
    }

    /// <summary>SVR2 的地址：设了 SIGNAL_SERVER_URL 时是它（服务器替身在那里答 /v1/{mrenclave}），否则 null（用 profile 自己的 SVR2 主机）。</summary>
    public string? Svr2Url => ServerUrlFromEnvironment();

    /// <summary>官方或 staging 服务（zkgroup 群、存储服务、备份等只在这两种 profile 下可用）。</summary>
    public bool IsOfficialLike => Profile is SignalServerProfile.Official or SignalServerProfile.Staging;

    public SystemProxyConfig? Proxy { get; init; } = SystemProxyConfig.Current;

    public string UserAgent { get; init; } = "Signal-Desktop/8.24.1";

    private static SignalServerProfile ProfileFromEnvironment() =>
        (Environment.GetEnvironmentVariable("SIGNAL_SERVER_PROFILE") ?? "").Trim().ToLowerInvariant() switch
        {
            "staging" => SignalServerProfile.Staging,
            "selfhosted" or "self-hosted" or "self_hosted" => SignalServerProfile.SelfHosted,
            _ => SignalServerProfile.Official,
        };

    private static string? ServerUrlFromEnvironment()
    {
        var url = Environment.GetEnvironmentVariable("SIGNAL_SERVER_URL");
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/');
    }

    private static string DefaultApiBaseUrl(SignalServerProfile profile) => profile switch
    {
        SignalServerProfile.Official => "https://chat.signal.org",
        SignalServerProfile.Staging => "https://chat.staging.signal.org",
        _ => "",
    };

    private static string? DefaultStorageUrl(SignalServerProfile profile) => profile switch
    {
        SignalServerProfile.Official => "https://storage.signal.org",
        SignalServerProfile.Staging => "https://storage-staging.signal.org",
        _ => null,
    };
}
