/*
 * Memoizes async loads of logo bytes, signature bytes and invoice template JSON for a limited
 * time, keyed per tenant. Each public getter builds a key prefix and calls GetAsync, which stores
 * the in-flight task so concurrent callers share one load. Loads that fault, are canceled or yield
 * null are evicted once they finish. Keys start with TenantKey (business id plus bearer token),
 * and any change of tenant wipes every entry first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

/// <summary>
/// Short-lived cache for invoice print payloads — cuts repeat logo/signature/template fetches.
/// </summary>
internal static class InvoicePrintCache
{
    private static readonly TimeSpan TemplateTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MediaTtl = TimeSpan.FromMinutes(30);
    private static readonly object Gate = new();
    /// <summary>
    /// Each entry keeps the time the load started and its task, so the TTL runs from the request
    /// rather than from completion.
    /// </summary>
    private static readonly Dictionary<string, (DateTime At, Task<object?> Task)> Entries = new(StringComparer.Ordinal);
    private static string _activeTenant = "";

    public static void Clear()
    {
        lock (Gate)
            Entries.Clear();
    }

    public static async Task<byte[]?> GetLogoAsync(string path, Func<Task<byte[]?>> load)
    {
        var result = await GetAsync($"logo|{path}", MediaTtl, async () => await load().ConfigureAwait(false))
            .ConfigureAwait(false);
        // Any value that is not a byte array is returned as null.
        return result as byte[];
    }

    public static async Task<byte[]?> GetSignatureAsync(string path, Func<Task<byte[]?>> load)
    {
        var result = await GetAsync($"sig|{path}", MediaTtl, async () => await load().ConfigureAwait(false))
            .ConfigureAwait(false);
        return result as byte[];
    }

    public static async Task<JsonElement> GetTemplateItemAsync(DorreViaApiClient api, long templateId)
    {
        var result = await GetAsync($"tpl|{templateId}", TemplateTtl, async () =>
        {
            api.SetBearerToken(SessionContext.BearerToken);
            var res = await api.GetAsync($"/invoice-templates/{templateId}").ConfigureAwait(true);
            if (!res.Success || res.Data is not JsonElement root ||
                !root.TryGetProperty("item", out var item))
                throw new InvalidOperationException(
                    string.IsNullOrWhiteSpace(res.Message) ? "Could not load invoice template." : res.Message);
            // Clone detaches the element from the response's JSON document so the cached copy
            // stays usable on its own.
            return item.Clone();
        }).ConfigureAwait(true);

        return result is JsonElement el
            ? el
            : throw new InvalidOperationException("Could not load invoice template.");
    }

    /// <summary>Warm template cache for a known template id.</summary>
    public static void PrefetchTemplate(DorreViaApiClient api, long templateId)
    {
        if (templateId <= 0)
            return;
        // Fire-and-forget warm-up; the continuation reads the exception so a failed prefetch is
        // observed and not left unhandled.
        _ = GetTemplateItemAsync(api, templateId).ContinueWith(
            t => _ = t.Exception,
            System.Threading.CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
    }

    public static void InvalidateTemplate(long templateId)
    {
        if (templateId <= 0)
            return;
        // The key must match GetAsync's format of tenant, then the tpl prefix and id.
        lock (Gate)
            Entries.Remove($"{TenantKey()}|tpl|{templateId}");
    }

    private static Task<object> GetAsync(string key, TimeSpan ttl, Func<Task<object?>> load)
    {
        lock (Gate)
        {
            var tenant = TenantKey();
            if (!string.Equals(tenant, _activeTenant, StringComparison.Ordinal))
            {
                Entries.Clear();
                _activeTenant = tenant;
            }

            var fullKey = $"{tenant}|{key}";
            // A cached task is reused while fresh and not faulted or canceled, including one still
            // running.
            if (Entries.TryGetValue(fullKey, out var entry) &&
                DateTime.UtcNow - entry.Item1 < ttl &&
                !entry.Item2.IsFaulted &&
                !entry.Item2.IsCanceled)
                return entry.Item2;

            // load runs inside the lock, so its synchronous part executes while Gate is held.
            var task = load()!;
            Entries[fullKey] = (DateTime.UtcNow, task);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled || t.Result is null)
                {
                    _ = t.Exception;
                    lock (Gate)
                    {
                        // The entry is removed only if it still holds this same task, so a newer
                        // load stored after it survives.
                        if (Entries.TryGetValue(fullKey, out var current) &&
                            ReferenceEquals(current.Item2, t))
                            Entries.Remove(fullKey);
                    }
                }
            }, TaskScheduler.Default);
            return task;
        }
    }

    private static string TenantKey()
    {
        // The business id comes from the session bootstrap and is empty when absent; the token is
        // included so a new login starts a fresh cache.
        var bizId = SessionContext.Bootstrap?.Business is JsonElement biz &&
                    biz.ValueKind == JsonValueKind.Object &&
                    biz.TryGetPropertyInsensitive("BusinessId", out var id)
            ? id.ToString()
            : "";
        return $"{bizId}|{SessionContext.BearerToken}";
    }
}
