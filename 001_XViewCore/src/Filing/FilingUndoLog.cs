namespace XView.Core.Filing;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>신고 되돌리기(Ctrl+Z)의 스택. 마지막 <see cref="Depth"/>개만 유지한다</summary>
/// <remarks>
/// depth 1: 신고할 때마다 지난 기록이 사라진다. 되돌리기는 한 번만 되고, 가장 최근 신고를 되돌린다
/// </remarks>
public sealed class FilingUndoLog {
    public const int DefaultDepth = 1;
    public const int MaxDepth = 64;

    private readonly Lock _gate = new();
    private readonly List<FilingUndoEntry> _entries = [];

    public FilingUndoLog(int depth = DefaultDepth) {
        // Depth below 1 is rejected because DefaultDepth doubles as the minimum, so the log always
        // keeps at least the latest entry.
        ArgumentOutOfRangeException.ThrowIfLessThan(depth, DefaultDepth);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(depth, MaxDepth);
        Depth = depth;
    }

    public int Depth { get; }

    public int Count {
        get {
            using (_gate.EnterScope()) {
                return _entries.Count;
            }
        }
    }

    /// <summary>
    /// Takes the lock through Count, but the answer can be stale by the time TryPop runs; callers
    /// must still check TryPop's result.
    /// </summary>
    public bool CanUndo => Count > 0;

    /// <summary>가장 최근 기록을 꺼내지 않고 본다</summary>
    public FilingUndoEntry? Peek() {
        using var scope = _gate.EnterScope();
        return _entries.Count > 0 ? _entries[^1] : null;
    }

    public void Clear() {
        using var scope = _gate.EnterScope();
        _entries.Clear();
    }

    /// <summary>
    /// Returns a copy, oldest first, so callers can persist it without holding the lock.
    /// </summary>
    public FilingUndoEntry[] Snapshot() {
        using var scope = _gate.EnterScope();
        return [.. _entries];
    }

    public void Restore(IEnumerable<FilingUndoEntry> entries) {
        ArgumentNullException.ThrowIfNull(entries);
        using var scope = _gate.EnterScope();
        _entries.Clear();
        _entries.AddRange(entries);
        // Restore trims from the front, so with depth 3 and five entries given, only the last
        // three survive.
        if (_entries.Count > Depth) {
            _entries.RemoveRange(0, _entries.Count - Depth);
        }
    }

    /// <summary>기록을 쌓는다. 깊이를 넘으면 가장 오래된 것부터 버린다</summary>
    internal void Push(FilingUndoEntry entry) {
        using var scope = _gate.EnterScope();
        _entries.Add(entry);
        // Push adds one at a time, so removing a single oldest entry is enough to stay within
        // Depth.
        if (_entries.Count > Depth) {
            _entries.RemoveAt(0);
        }
    }

    /// <summary>되돌릴 기록이 있으면 가장 최근 것을 뺀다</summary>
    internal bool TryPop(out FilingUndoEntry entry) {
        using var scope = _gate.EnterScope();
        if (_entries.Count == 0) {
            entry = default;
            return false;
        }

        // Newest entry sits at the end; undo works last-in, first-out.
        entry = _entries[^1];
        _entries.RemoveAt(_entries.Count - 1);
        return true;
    }
}
