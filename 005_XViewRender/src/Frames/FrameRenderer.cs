using XView.Abstractions;
using XView.Render.Backend;
using XView.Render.Caching;
using XView.Render.Layout;
using XView.Render.Viewport;

namespace XView.Render.Frames
{
    /// <summary>
    /// Draws one frame from drawable layouts: best cached texture, then an upload
    /// inside the shared upload budget, then the coarse fallback, then a
    /// placeholder. Pages without usable pixels are never drawn.
    /// </summary>
    public sealed class FrameRenderer
    {
        readonly IPageProvider _provider;
        readonly IRenderBackend _backend;
        readonly TextureCache _cache;
        readonly UploadBudget _budget;
        readonly WindowChangeDetector _windowChange = new();
        readonly TileRect[] _tiles = new TileRect[64];
        float _dpiScale = 1f;
        FrameAppearance _appearance = FrameAppearance.Default;

        public FrameRenderer(
            IPageProvider provider, IRenderBackend backend, TextureCache cache,
            UploadBudget budget)
        {
            ArgumentNullException.ThrowIfNull(provider);
            ArgumentNullException.ThrowIfNull(backend);
            ArgumentNullException.ThrowIfNull(cache);
            ArgumentNullException.ThrowIfNull(budget);
            _provider = provider;
            _backend = backend;
            _cache = cache;
            _budget = budget;
        }

        /// <summary>
        /// Typed preview-window detector. Its owner samples it once after input
        /// handling, navigation and timer state are complete.
        /// </summary>
        public WindowChangeDetector WindowChange => _windowChange;

        /// <summary>
        /// Non-integral display-scale bridge. Layout remains DIP-based while cache
        /// selection and provider snapping receive this explicit physical factor.
        /// </summary>
        public float DpiScale
        {
            get => _dpiScale;
            // Zero, negative, NaN or infinite scales fall back to 1 so that pixel sizes stay
            // finite and positive.
            set => _dpiScale = value > 0f && float.IsFinite(value) ? value : 1f;
        }
        public int DrawnPages { get; private set; }
        public int UploadedPages { get; private set; }
        public int PlaceholderPages { get; private set; }
        public bool Presented { get; private set; }

        /// <summary>
        /// Pages currently represented by an upgradable coarse fallback.
        /// </summary>
        public int CoarsePages { get; private set; }

        /// <summary>
        /// Draws one frame of the laid-out pages and presents it. The provider hears of the
        /// visible window only when it changed, and the upload budget and the cache's frame
        /// stamp start afresh here, so prewarming after this call spends what is left.
        /// </summary>
        public void DrawFrame(ReadOnlySpan<PageLayout> layouts, in PageWindow window,
            in FrameAppearance appearance)
        {
            DrawnPages = 0;
            UploadedPages = 0;
            PlaceholderPages = 0;
            CoarsePages = 0;
            Presented = false;
            _appearance = appearance;

            // Nothing else tells the loader what is on screen; an unchanged window is not sent
            // again, so the loader's queue is not reshuffled every frame.
            if (_windowChange.HasChanged(in window))
                _provider.Prioritize(in window);

            _budget.BeginFrame();
            _cache.BeginFrame();
            _backend.BeginFrame();
            foreach (ref readonly PageLayout layout in layouts)
            {
                if (layout.IsVisible)
                    DrawPage(in layout);
            }
            _backend.EndFrame();
            Presented = !_backend.IsDeviceLost;
        }

        /// <summary>
        /// Decodes and uploads from lookahead candidates without drawing anything.
        /// The pixel lease is returned before <see cref="PresentAsync"/>, so GPU
        /// submission cannot block synchronous decoder warming.
        /// </summary>
        /// <remarks><paramref name="consumed"/> is the processed prefix; callers keep
        /// the remainder as a bounded retry backlog without scanning O(book).</remarks>
        public int Prewarm(ReadOnlySpan<int> indices, int targetPixelWidth,
            int targetPixelHeight, out int consumed)
        {
            int uploaded = 0;
            consumed = 0;
            // The loop stops once the shared budget is spent. Items after consumed are left for
            // the caller to retry.
            for (int item = 0; item < indices.Length && _budget.HasRoom; item++)
            {
                int index = indices[item];
                PageQuality request = _provider.SnapQuality(
                    index, targetPixelWidth, targetPixelHeight, allowLowerQuality: true);
                // Consumed is set before the cache check, so items already cached count as
                // processed.
                consumed = item + 1;
                if (_cache.TryGet(index, QualityTier.Of(request.TargetWidth),
                    out _))
                {
                    continue;
                }

                if (TryUpload(index, request, out _) != null)
                    uploaded++;
            }
            return uploaded;
        }

        void DrawPage(in PageLayout layout)
        {
            RectF destination = layout.Destination;
            ViewportMath.ToPhysicalPixels(destination.Width, destination.Height, _dpiScale,
                out int pixelWidth, out int pixelHeight);
            PageQuality quality = _provider.SnapQuality(layout.Index, pixelWidth, pixelHeight,
                allowLowerQuality: true);
            // The tier is chosen from the provider's snapped width, not the raw layout size, so
            // nearby sizes share a cache entry.
            QualityTier wanted = QualityTier.Of(quality.TargetWidth);

            if (_cache.TryGet(layout.Index, wanted, out ITexture? best))
            {
                Draw(best!, in layout);
                return;
            }

            bool coarse = _cache.TryGetBest(layout.Index, out ITexture? fallback,
                out QualityTier fallbackTier);
            // A cached texture finer than needed is drawn without any upload.
            if (coarse && fallbackTier.IsFinerThan(wanted))
            {
                Draw(fallback!, in layout);
                return;
            }

            // A page is uploaded only when its decoded pixels are ready. Otherwise this frame
            // shows a coarser texture or a placeholder.
            PageState state = _provider.GetPageState(layout.Index);
            if ((state & PageState.Cached) != 0)
            {
                ITexture? texture = TryUpload(layout.Index, quality, out QualityTier uploadedTier);
                if (texture != null)
                {
                    UploadedPages++;
                    // The lease can return fewer pixels than asked. That upload still counts as
                    // coarse so it can be replaced later.
                    if (wanted.IsFinerThan(uploadedTier))
                        CoarsePages++;
                    Draw(texture, in layout);
                    return;
                }
            }

            // Coarse fallback keeps the page visible when no upload was possible.
            if (coarse)
            {
                Draw(fallback!, in layout);
                CoarsePages++;
                return;
            }

            _backend.DrawPlaceholder(in destination, PlaceholderSelector.Select(state));
            PlaceholderPages++;
        }

        void Draw(ITexture texture, in PageLayout layout)
        {
            // The page's intrinsic stream orientation composes first (a portrait
            // scan displays landscape when turned a quarter), then the reader's
            // own rotation rides on top. Derived render state: the provider and
            // cache keys are untouched — pages stay keyed by source page index.
            DrawOptions options = new(
                OrientationMath.Compose(texture.Orientation, _appearance.Orientation),
                _appearance.Interpolation,
                1f,
                texture.IsOpaque,
                _appearance.Brightness);
            _backend.Draw(texture, layout.Destination, layout.Source, in options);
            DrawnPages++;
        }

        ITexture? TryUpload(int index, PageQuality quality, out QualityTier uploadedTier)
        {
            uploadedTier = QualityTier.None;
            if (!_budget.HasRoom)
                return null;
            if (!_provider.TryLease(index, ref quality, out PixelLease lease))
                return null;

            ITexture? texture = null;
            // The width is read before disposal, since the lease may no longer be valid after
            // Dispose.
            int uploadedWidth = lease.Width;
            try
            {
                // Byte count assumes 4 bytes per pixel. The long math means 8000×8000 gives
                // 256,000,000 bytes without int overflow.
                long bytes = (long)lease.Width * lease.Height * 4;
                if (_budget.TryConsume(bytes))
                {
                    int count = TileMath.ComputeTiles(
                        lease.Width, lease.Height, _backend.MaxTextureDimension, _tiles);
                    texture = _backend.Upload(in lease, _tiles.AsSpan(0, count));
                }
            }
            finally
            {
                // The lease is always returned, even if tiling or upload throws or the budget
                // refuses.
                lease.Dispose();
            }

            if (texture == null)
                return null;

            uploadedTier = QualityTier.Of(uploadedWidth);
            _cache.Insert(index, uploadedTier, texture);
            return texture;
        }
    }
}
