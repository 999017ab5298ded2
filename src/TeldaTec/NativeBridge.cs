using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TeldaTec;

/// <summary>
/// One request from the page: its id, the command and the command's payload.
/// </summary>
public sealed record BridgeRequest(string Id, string Type, JsonElement? Payload);

/// <summary>
/// The reply to one request; Data on success, Error otherwise.
/// </summary>
public sealed record BridgeResponse(string Id, bool Ok, object? Data = null, string? Error = null);

/// <summary>
/// The page's side of the shell: the script every trusted document gets, and the lesson cache
/// commands it invokes. The shell checks the message origin before any command reaches here.
/// </summary>
public static class NativeBridge
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new();
    private static readonly TimeSpan TokenCheckTimeout = TimeSpan.FromSeconds(10);
    private static LessonCacheService? _cache;
    private static DesktopCacheOwnerGrantStore? _grants;

    /// <summary>
    /// Creates the process's lesson cache and the owner grant store beside it.
    /// </summary>
    public static void InitializeCache()
    {
        var cache = new LessonCacheService(Http);
        cache.Initialize();
        _grants = new DesktopCacheOwnerGrantStore(
            Path.Combine(LocalPaths.ConfigRoot, "cache-owner-grant.bin"),
            CacheProtector.Protect,
            CacheProtector.Unprotect);
        _cache = cache;
    }

    /// <summary>
    /// Defines window.dalsavikDesktop on the trusted origin only: invoke(type, payload) posts
    /// {id, type, payload} and settles with the {id, ok, data, error} reply; on(type, listener)
    /// receives the {type, data} events the shell posts.
    /// </summary>
    public static string CreateShimScript(string trustedOrigin) => """
        (() => {
          const trustedOrigin = __ORIGIN__;
          const webview = window.chrome && window.chrome.webview;
          if (window.location.origin !== trustedOrigin || !webview || window.dalsavikDesktop) return;
          const pending = new Map();
          const listeners = new Map();
          let nextId = 0;
          webview.addEventListener('message', event => {
            const message = event.data;
            if (!message || typeof message !== 'object') return;
            if (typeof message.id === 'string') {
              const request = pending.get(message.id);
              if (!request) return;
              pending.delete(message.id);
              if (message.ok) request.resolve(message.data);
              else request.reject(new Error(message.error || 'The desktop request failed.'));
              return;
            }
            if (typeof message.type === 'string') {
              for (const listener of listeners.get(message.type) || []) listener(message.data);
            }
          });
          Object.defineProperty(window, 'dalsavikDesktop', {
            value: Object.freeze({
              invoke(type, payload) {
                const id = 'req-' + (++nextId);
                return new Promise((resolve, reject) => {
                  pending.set(id, { resolve, reject });
                  webview.postMessage({ id, type, payload: payload === undefined ? null : payload });
                });
              },
              on(type, listener) {
                const set = listeners.get(type) || new Set();
                set.add(listener);
                listeners.set(type, set);
                return () => set.delete(listener);
              }
            })
          });
        })();
        """.Replace("__ORIGIN__", JsonSerializer.Serialize(trustedOrigin));

    public static async Task<object?> HandleAsync(
        string type,
        JsonElement? payload,
        IProgress<LessonDownloadProgress>? progress)
    {
        var cache = _cache ?? throw new InvalidOperationException("The lesson cache is not initialized.");
        switch (type)
        {
            case "setCachedLessonAccess":
                return await SetCachedLessonAccessAsync(cache, Read<SetAccessPayload>(payload)).ConfigureAwait(false);
            case "getCachedLessonAccess":
                var (scopeKey, ownerUserId, allowedLessonCount) = cache.CurrentAccess;
                return new { scopeKey, ownerUserId, allowedLessonCount };
            case "cacheLesson":
                return await cache.CacheLessonAsync(Read<CacheLessonRequest>(payload), progress).ConfigureAwait(false);
            case "getCachedLessons":
                return cache.GetCachedLessons();
            case "getCachedLesson":
                return cache.GetCachedLesson(Read<LessonPayload>(payload).LessonId);
            case "isLessonCached":
                return cache.IsLessonCached(Read<LessonPayload>(payload).LessonId);
            case "getCachedSignature":
                return cache.GetCachedSignature(Read<LessonPayload>(payload).LessonId);
            case "removeCachedLesson":
                cache.RemoveCachedLesson(Read<LessonPayload>(payload).LessonId);
                return null;
            case "materializeFile":
                return await cache.MaterializeFileAsync(Read<FilePayload>(payload).FileId).ConfigureAwait(false);
            case "openExternal":
                if (!DesktopExternalLinkPolicy.TryResolve(Read<LinkPayload>(payload).Url, out var uri))
                {
                    throw new ArgumentException("The link may not leave the lesson shell.");
                }

                Process.Start(new ProcessStartInfo(uri!.AbsoluteUri) { UseShellExecute = true })?.Dispose();
                return null;
            default:
                throw new NotSupportedException($"Unknown desktop command '{type}'.");
        }
    }

    private static async Task<object> SetCachedLessonAccessAsync(LessonCacheService cache, SetAccessPayload request)
    {
        var grants = _grants!;
        // The epoch is read before the API call, so a revocation that lands meanwhile wins.
        var epoch = grants.RevocationEpoch;
        var check = await CheckTokenAsync(request.ApiBaseUrl, request.AccessToken).ConfigureAwait(false);
        var decision = DesktopCacheOwnerPolicy.Decide(
            request.OwnerUserId,
            request.ScopeKey,
            check,
            grants.TryRead(),
            DateTime.UtcNow,
            DesktopCacheOwnerPolicy.DefaultLeaseDays);
        if (decision.RenewedGrant is { } renewed)
        {
            grants.WriteUnlessRevokedSince(renewed, epoch);
        }

        // A refused owner gets no scope at all, so nothing cached stays readable.
        DesktopCacheAccessUpdate update;
        try
        {
            update = decision.Allow
                ? cache.SetCachedLessonAccess(request.ScopeKey, request.OwnerUserId, request.AllowedLessonIds ?? [])
                : cache.SetCachedLessonAccess(null, null, []);
        }
        finally
        {
            // Revoked after the scope is cleared, and even if clearing it failed; a grant file
            // that cannot be deleted fails the command instead of passing for revoked.
            if (decision.RevokeGrant)
            {
                grants.Revoke();
            }
        }

        return new { changed = update.Changed, allowedLessonCount = update.AllowedLessonCount, allowed = decision.Allow, reason = decision.Reason };
    }

    /// <summary>
    /// Asks the API who the token belongs to: 200 is Verified, 401 or 403 NotPermitted, and no
    /// token, no answer, a timeout or any other status Unavailable.
    /// </summary>
    private static async Task<CacheOwnerTokenCheck> CheckTokenAsync(string? apiBaseUrl, string? accessToken)
    {
        if (string.IsNullOrWhiteSpace(apiBaseUrl) || string.IsNullOrWhiteSpace(accessToken))
        {
            return CacheOwnerTokenCheck.Unavailable;
        }

        try
        {
            using var timeout = new CancellationTokenSource(TokenCheckTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Get, apiBaseUrl.TrimEnd('/') + "/api/auth/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await Http.SendAsync(request, timeout.Token).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return CacheOwnerTokenCheck.NotPermitted;
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return CacheOwnerTokenCheck.Unavailable;
            }

            var identity = await response.Content.ReadFromJsonAsync<CacheOwnerIdentity>(JsonOptions, timeout.Token).ConfigureAwait(false);
            return identity is { UserId: not null, OrganizationId: not null }
                ? CacheOwnerTokenCheck.Verified(identity.UserId, identity.OrganizationId)
                : CacheOwnerTokenCheck.Unavailable;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or UriFormatException)
        {
            return CacheOwnerTokenCheck.Unavailable;
        }
    }

    private static T Read<T>(JsonElement? payload) =>
        payload is { ValueKind: JsonValueKind.Object } value
            ? value.Deserialize<T>(JsonOptions) ?? throw new ArgumentException("The desktop command needs a payload.")
            : throw new ArgumentException("The desktop command needs a payload.");

    private sealed record SetAccessPayload(
        string? ScopeKey,
        string? OwnerUserId,
        string[]? AllowedLessonIds,
        string? ApiBaseUrl,
        string? AccessToken);

    private sealed record LessonPayload(string LessonId);

    private sealed record FilePayload(string FileId);

    private sealed record LinkPayload(string? Url);
}
