/*
 * Downloads product, finished-product, combo-pack and category preview images and keeps them in
 * memory as Bitmaps under string keys. Both fetch methods share one semaphore, so at most 12
 * downloads run at a time. The cache is checked before and after waiting, which skips a download
 * once another caller has finished the same key. Failures and empty responses return null and are
 * not cached, so a later call tries again. The cache owns every image it returns, and Dispose
 * frees them all.
 */
using System.Collections.Concurrent;
using PelleVo.ApiClient;
using PelleVo.Services;

namespace PelleVo.UI.Helpers;

public sealed class BillingProductImageCache : IDisposable
{
    private readonly DorreViaApiClient _api;
    /// <summary>
    /// The key prefixes keep id spaces apart: product 5 is "p:5" while category 5 is "c:5".
    /// </summary>
    private readonly ConcurrentDictionary<string, Image> _cache = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(12, 12);

    public BillingProductImageCache(DorreViaApiClient api) => _api = api;

    /// <summary>
    /// A combo pack id above 0 wins, then a product id above 0, otherwise the finished-product id
    /// is used even when it is 0: (7,3,0) gives "p:7", (0,3,0) gives "fp:3", (7,3,2) gives "cp:2".
    /// </summary>
    public static string CacheKey(int productId, int finishedProductId, int comboPackId = 0) =>
        comboPackId > 0
            ? $"cp:{comboPackId}"
            : productId > 0
                ? $"p:{productId}"
                : $"fp:{finishedProductId}";

    public static string CategoryCacheKey(int categoryId) => $"c:{categoryId}";

    public bool TryGetCached(int productId, int finishedProductId, out Image? image, int comboPackId = 0) =>
        _cache.TryGetValue(CacheKey(productId, finishedProductId, comboPackId), out image);

    public bool TryGetCachedCategory(int categoryId, out Image? image) =>
        _cache.TryGetValue(CategoryCacheKey(categoryId), out image);

    /// <summary>Fetches a product image; up to 12 downloads run in parallel.</summary>
    public async Task<Image?> GetAsync(int productId, int finishedProductId, bool hasImage, int comboPackId = 0)
    {
        // Returns null without looking in the cache when the caller says there is no image.
        if (!hasImage)
            return null;

        var key = CacheKey(productId, finishedProductId, comboPackId);
        if (_cache.TryGetValue(key, out var cached))
            return cached;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Another caller may have stored this key while this one waited.
            if (_cache.TryGetValue(key, out cached))
                return cached;

            _api.SetBearerToken(SessionContext.BearerToken);
            // Uses the same precedence as CacheKey, so the route and the cache key always refer to
            // the same item.
            var route = comboPackId > 0
                ? ProductImageUploadHelper.PreviewRoute("combo-packs", comboPackId)
                : productId > 0
                    ? ProductImageUploadHelper.PreviewRoute("products", productId)
                    : ProductImageUploadHelper.PreviewRoute("finished-products", finishedProductId);
            byte[]? bytes;
            using (DorreViaApiClient.SuppressUiBusy())
                bytes = await _api.GetBinaryAsync(route).ConfigureAwait(false);

            if (bytes == null || bytes.Length == 0)
                return null;

            using var ms = new MemoryStream(bytes);
            using var src = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
            // Copies into a new Bitmap so the stream and source image can be disposed by the using
            // declarations; only the copy is cached and returned.
            var bmp = new Bitmap(src);
            _cache[key] = bmp;
            return bmp;
        }
        catch
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<Image?> GetCategoryAsync(int categoryId, bool hasImage)
    {
        // Category ids of 0 or below are treated as having no image.
        if (!hasImage || categoryId <= 0)
            return null;

        var key = CategoryCacheKey(categoryId);
        if (_cache.TryGetValue(key, out var cached))
            return cached;

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_cache.TryGetValue(key, out cached))
                return cached;

            _api.SetBearerToken(SessionContext.BearerToken);
            byte[]? bytes;
            using (DorreViaApiClient.SuppressUiBusy())
                bytes = await _api.GetBinaryAsync(ProductImageUploadHelper.PreviewRoute("categories", categoryId))
                    .ConfigureAwait(false);

            if (bytes == null || bytes.Length == 0)
                return null;

            using var ms = new MemoryStream(bytes);
            using var src = Image.FromStream(ms, useEmbeddedColorManagement: false, validateImageData: false);
            var bmp = new Bitmap(src);
            _cache[key] = bmp;
            return bmp;
        }
        catch
        {
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Prefetches images for many rows at once.</summary>
    public async Task PrefetchAsync(
        IEnumerable<(int ProductId, int FinishedProductId, bool HasImage, int ComboPackId)> items)
    {
        // Starts every request at once and relies on the semaphore to throttle them to 12. Results
        // are discarded; successful images land in the cache for later TryGetCached calls.
        var list = items.Where(i => i.HasImage).ToList();
        if (list.Count == 0)
            return;

        await Task.WhenAll(list.Select(item =>
            GetAsync(item.ProductId, item.FinishedProductId, true, item.ComboPackId))).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes every cached image, including ones already handed to callers, so those must not be
    /// used afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var img in _cache.Values)
            img.Dispose();
        _cache.Clear();
        _gate.Dispose();
    }
}
