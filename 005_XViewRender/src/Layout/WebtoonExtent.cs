using System.Runtime.CompilerServices;
using XView.Abstractions;

namespace XView.Render.Layout
{
    /// <summary>
    /// Exclusive prefix sums of strip heights plus one common display width.
    /// The content room is determined by width fit; documents taller than the
    /// viewport are scrolled by <see cref="WebtoonViewMode"/>.
    /// </summary>
    /// <remarks>
    /// Lookup is O(log n).
    /// </remarks>
    public sealed class WebtoonExtent
    {
        int _count;
        float[] _offsets = Array.Empty<float>();
        float _stripWidth = 1f;
        public int Count => _count;
        public float StripWidth => _stripWidth;
        /// <summary>
        /// With no pages the offset table may be empty, so the count check keeps the total at zero
        /// without indexing it.
        /// </summary>
        public float TotalHeight => _count == 0 ? 0f : _offsets[_count];

        /// <summary>
        /// Lays the pages out one under another at <paramref name="stripWidth"/>: each page's
        /// height keeps its (cropped) aspect ratio. O(n); the table only grows.
        /// </summary>
        public void Rebuild(ReadOnlySpan<PageSizeInfo> sizes, float stripWidth)
        {
            _count = sizes.Length;
            _stripWidth = stripWidth;
            if (_offsets.Length < _count + 1)
                _offsets = new float[_count + 1];

            float offset = 0f;
            for (int index = 0; index < _count; index++)
            {
                _offsets[index] = offset;
                // MeasurePage floors both sides at one unit, so a page of unknown size takes a
                // square slot until its size arrives.
                SinglePageViewMode.MeasurePage(in sizes[index], out float width, out float height);
                offset += stripWidth * height / width;
            }
            _offsets[_count] = offset;
        }

        public float OffsetOf(int index)
        {
            // Negative indices clamp to the strip top, and indices at or past the count clamp to
            // the bottom, so callers can pass an index one past the end.
            if (index <= 0)
                return 0f;
            return index < _count ? _offsets[index] : TotalHeight;
        }

        /// <summary>
        /// The uint cast rejects negative and too-large indices in one compare; out-of-range pages
        /// have zero height.
        /// </summary>
        public float HeightOf(int index) =>
            (uint)index < _count ? _offsets[index + 1] - _offsets[index] : 0f;

        /// <summary>
        /// Binary search. A half-open interval retains the old hit only when the
        /// normalized offset lies in [0, 1); a bottom-edge point therefore starts
        /// the following page. Complexity O(log n); allocation none.
        /// </summary>
        public int PageAt(float offset, out float normalizedWithin)
        {
            normalizedWithin = 0f;
            if (_count == 0)
                return 0;

            // Clamping first means offsets above the strip land on page 0 and offsets below it
            // land on the last page.
            float value = Math.Clamp(offset, 0f, TotalHeight);
            int low = 0, high = _count - 1;
            while (low < high)
            {
                // Rounding the midpoint up keeps the loop moving when low = middle. The search
                // finds the last page whose start is at or below the value. With starts 0, 100,
                // 250 and value 100 it picks page 1, so a page's top edge belongs to that page.
                int middle = low + (high - low + 1) / 2;
                if (_offsets[middle] <= value)
                    low = middle;
                else
                    high = middle - 1;
            }

            float height = HeightOf(low);
            // A zero-height page gives 0 instead of dividing by zero. At the total height the last
            // page gives 1.
            normalizedWithin = height <= 0f ? 0f
                : Math.Clamp((value - _offsets[low]) / height, 0f, 1f);
            return low;
        }

        public ScrollAnchor AnchorAt(float offset)
        {
            float within;
            return new ScrollAnchor(PageAt(offset, out within), within);
        }

        /// <summary>Resolves the current extent so a relayout is O(log n), not O(n).</summary>
        public float OffsetOfAnchor(in ScrollAnchor anchor)
        {
            if (_count == 0)
                return 0f;
            // Out-of-range anchors from an older, longer layout clamp to the last page instead of
            // indexing past the table.
            int index = Math.Clamp(anchor.PageIndex, 0, _count - 1);
            float within = Math.Clamp(anchor.NormalizedOffset, 0f, 1f);
            return _offsets[index] + HeightOf(index) * within;
        }
    }
}
