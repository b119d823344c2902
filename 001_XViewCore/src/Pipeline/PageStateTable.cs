using System.Runtime.CompilerServices;
using XView.Abstractions;
using XView.Core.Caching;

namespace XView.Core.Pipeline;

/// <summary>
/// Per-page state flags, queue and decode counters, and tier marks.
/// </summary>
internal sealed class PageStateTable {
	// Every tier value is a single bit, so all four tiers together make this mask.
	private const int LadderMask = 15;

	// one flag word per page; bits only ever added, never cleared, because the question "has this page
	// ever been confirmed" never has a falling answer.
	private readonly int[] _flags;
	/// <summary>
	/// Incremented by MarkQueued and decremented by MarkDropped or MarkStarted; Compose reports
	/// Queued while the count is above zero.
	/// </summary>
	private readonly int[] _queued;
	/// <summary>
	/// Raised by MarkStarted and lowered by MarkFinished; a page stays Decoding while any decode is
	/// running.
	/// </summary>
	private readonly int[] _decoding;
	// what each page's preview is built at.
	private readonly byte[] _target;
	// per page, tiers that are known to fail. Bitmask of tier values, each of which is a single bit.
	private readonly byte[] _deadTiers;
	// tiers whose decode is too large for the pixel budget; held so the planner cannot retry them forever on an oversized-preview reject.
	private readonly byte[] _overCapTiers;

	// Dead-tier marks are the rare, structural write, guarded separately.
	private readonly Lock _deadGate = new Lock();

	/// <summary>
	/// A zero page count is accepted, giving empty arrays on which every guarded read answers its
	/// default.
	/// </summary>
	internal PageStateTable(int pageCount, ScaleTier initialTier) {
		ArgumentOutOfRangeException.ThrowIfNegative(pageCount);
		_flags = new int[pageCount];
		_queued = new int[pageCount];
		_decoding = new int[pageCount];
		_target = new byte[pageCount];
		_deadTiers = new byte[pageCount];
		_overCapTiers = new byte[pageCount];
		// Every page starts at the same target tier until SetTargetTier moves it.
		Array.Fill(_target, (byte)initialTier);
	}

	internal int Count => _flags.Length;

	/// <summary>
	/// No bounds guard here, unlike the readers, so an index outside the table throws.
	/// </summary>
	internal void AddFlags(int index, PageState flags) {
		Interlocked.Or(ref _flags[index], (int)flags);
	}

	// Reads against a page that does not exist answer false instead of throwing, so a caller racing a rescan can read freely.
	internal bool HasFlags(int index, PageState flags) {
		// The unsigned cast folds a negative index into the same range check as one past the end.
		if ((uint)index >= (uint)_flags.Length) return false;
		return (Volatile.Read(in _flags[index]) & (int)flags) == (int)flags;
	}

	/// <summary>
	/// The counter methods have no bounds guard, and every MarkQueued must be matched by one
	/// MarkDropped or MarkStarted or Compose keeps reporting Queued.
	/// </summary>
	internal void MarkQueued(int index) {
		Interlocked.Increment(ref _queued[index]);
	}

	internal void MarkDropped(int index) {
		Interlocked.Decrement(ref _queued[index]);
	}

	internal void MarkStarted(int index) {
		Interlocked.Decrement(ref _queued[index]);
		Interlocked.Increment(ref _decoding[index]);
	}

	internal void MarkFinished(int index) {
		Interlocked.Decrement(ref _decoding[index]);
	}

	internal bool IsDecoding(int index) {
		return (uint)index < (uint)_decoding.Length && Volatile.Read(in _decoding[index]) > 0;
	}

	internal ScaleTier TargetTier(int index) {
		// An unknown page reports Full rather than the initial tier.
		if ((uint)index >= (uint)_target.Length) return ScaleTier.Full;
		return (ScaleTier)Volatile.Read(in _target[index]);
	}

	internal void SetTargetTier(int index, ScaleTier tier) {
		if ((uint)index < (uint)_target.Length) Volatile.Write(ref _target[index], (byte)tier);
	}

	internal void MarkTierDead(int index, ScaleTier tier) {
		if ((uint)index >= (uint)_deadTiers.Length) return;
		using (_deadGate.EnterScope()) _deadTiers[index] |= (byte)tier;
	}

	internal bool IsTierDead(int index, ScaleTier tier) {
		if ((uint)index >= (uint)_deadTiers.Length) return false;
		// Reads take the same lock as the writes because these byte arrays are updated with a
		// plain or, not an interlocked one.
		using (_deadGate.EnterScope()) return (_deadTiers[index] & (byte)tier) != 0;
	}

	internal void MarkTierOverCap(int index, ScaleTier tier) {
		if ((uint)index >= (uint)_overCapTiers.Length) return;
		using (_deadGate.EnterScope()) _overCapTiers[index] |= (byte)tier;
	}

	internal bool IsTierOverCap(int index, ScaleTier tier) {
		if ((uint)index >= (uint)_overCapTiers.Length) return false;
		using (_deadGate.EnterScope()) return (_overCapTiers[index] & (byte)tier) != 0;
	}

	internal bool AreAllTiersDead(int index) {
		if ((uint)index >= (uint)_deadTiers.Length) return false;
		// Dead only when all four tier bits are set; a page with three dead tiers still has one to
		// try.
		using (_deadGate.EnterScope()) return (_deadTiers[index] & LadderMask) == LadderMask;
	}

	/// <summary>
	/// The state value a page presents, composed from its flags, the queue counter and the scheduler's resident answers.
	/// </summary>
	internal PageState Compose(int index, PageSizeConfidence confidence, bool anyResident, bool coarsestResident) {
		if ((uint)index >= (uint)_flags.Length) return PageState.Unknown;
		var state = (PageState)Volatile.Read(in _flags[index]);
		if (confidence >= PageSizeConfidence.HeaderScanned) state |= PageState.SizeKnown;
		if (Volatile.Read(in _queued[index]) > 0) state |= PageState.Queued;
		if (Volatile.Read(in _decoding[index]) > 0) state |= PageState.Decoding;
		if (anyResident) state |= PageState.Cached;
		else if ((state & PageState.Cached) != 0) state = (state & ~PageState.Cached) | PageState.Evicted;
		// ThumbAvailable is cleared unless the coarsest tier is resident, even if the stored flag
		// has it.
		if (!coarsestResident) state &= ~PageState.ThumbAvailable;
		return state;
	}
}
