using System;
using System.Collections.Generic;
using System.Linq;

namespace WinNotch.Modules.Clipboard;

/// <summary>
/// In-memory, de-duplicated, ordered clipboard history. UI-framework
/// agnostic so it's unit-testable. Pinned items stay at the top and never
/// leave; recency order inside both groups, capped at MaxItems (pinned
/// don't count against the cap).
/// </summary>
public sealed class ClipboardHistory
{
    private readonly List<ClipEntry> _items = new();

    public ClipboardHistory(int maxItems = 100) { MaxItems = maxItems; }

    public int MaxItems { get; set; }
    public IReadOnlyList<ClipEntry> Items => _items;

    /// <summary>Fired when the list changes due to background trimming
    /// (no UI interaction involved), so the overlay can self-heal if it
    /// was open — e.g. capture archived a duplicate's image while the
    /// window was up.</summary>
    public event EventHandler? Changed;

    /// <summary>Fired with entries that leave the history (remove/clear/
    /// dedup/trim) so the owner can reclaim anything physical they hold —
    /// e.g. image bitmap files. Never fires for pin toggles.</summary>
    public event EventHandler<ClipEntry>? Dropped;

    public void Load(IEnumerable<ClipEntry> entries)
    {
        _items.Clear();
        // Keeps the first entry per Hash in input order, so a duplicate later in the sequence
        // never gets in and raises no Dropped.
        _items.AddRange(entries.GroupBy(e => e.Hash).Select(g => g.First()));
        Sort();
        Trim();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public ClipEntry Add(ClipEntry entry)
    {
        var dup = _items.FindIndex(e => e.Hash == entry.Hash);
        if (dup >= 0)
        {
            var old = _items[dup];
            _items.RemoveAt(dup);
            // The recopy keeps the old Id and pin state, so references by Id still hold; a capture
            // with no image inherits the old file.
            entry = entry with
            {
                Id = old.Id,
                Pinned = old.Pinned,
                ImageFile = entry.ImageFile ?? old.ImageFile,
            };
            // A new capture archives a fresh bitmap even when recopied, so
            // the old archived copy (if any) is now unreferenced — drop it.
            if (old.ImageFile != null && old.ImageFile != entry.ImageFile)
                Dropped?.Invoke(this, old);
        }

        _items.Add(entry);
        Sort();
        Trim();
        Changed?.Invoke(this, EventArgs.Empty);
        return entry;
    }

    public void Touch(Guid id, DateTime nowUtc)
    {
        var i = _items.FindIndex(e => e.Id == id);
        if (i < 0) return;
        // Only the time changes and the cap is not affected, so no Trim is needed.
        _items[i] = _items[i] with { CopiedUtc = nowUtc };
        Sort();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void SetPinned(Guid id, bool pinned)
    {
        var i = _items.FindIndex(e => e.Id == id);
        if (i < 0 || _items[i].Pinned == pinned) return;
        _items[i] = _items[i] with { Pinned = pinned };
        Sort();
        Trim(); // unpinning can push it past the cap
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(Guid id)
    {
        var i = _items.FindIndex(e => e.Id == id);
        if (i < 0) return;
        var dropped = _items[i];
        _items.RemoveAt(i);
        Dropped?.Invoke(this, dropped);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear(bool keepPinned = true)
    {
        // Collected before RemoveAll so Dropped can report each removed entry after the list is
        // already updated.
        var dropped = _items.Where(e => !keepPinned || !e.Pinned).ToList();
        _items.RemoveAll(e => !keepPinned || !e.Pinned);
        foreach (var e in dropped) Dropped?.Invoke(this, e);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public ClipEntry? Find(Guid id) => _items.Find(e => e.Id == id);

    /// <summary>Case-insensitive, all words must match (space-separated).</summary>
    public IEnumerable<ClipEntry> Filter(string query, ClipFilter filter)
    {
        // A null or blank query gives no words, and All over no words is true, so only the kind
        // filter applies.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return _items
            .Where(e => filter switch
            {
                ClipFilter.Text => e.Kind is ClipKind.Text or ClipKind.Color,
                ClipFilter.Links => e.Kind == ClipKind.Link,
                ClipFilter.Images => e.Kind == ClipKind.Image,
                ClipFilter.Files => e.Kind == ClipKind.Files,
                ClipFilter.Pinned => e.Pinned,
                _ => true,
            })
            .Where(e => words.All(
                w => e.SearchText.Contains(w, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>
    /// Pinned first, then newest CopiedUtc first inside each group. List.Sort is unstable, so
    /// entries with equal times may swap order.
    /// </summary>
    private void Sort() =>
        _items.Sort((a, b) => a.Pinned == b.Pinned
            ? b.CopiedUtc.CompareTo(a.CopiedUtc)
            : (a.Pinned ? -1 : 1));

    private void Trim()
    {
        // Snapshots the unpinned items in sorted order, so everything past MaxItems is the oldest;
        // with MaxItems 100 and 103 unpinned, the last 3 go. A negative cap acts as 0.
        foreach (var e in _items.Where(e => !e.Pinned).ToList().Skip(Math.Max(0, MaxItems)))
        {
            _items.Remove(e);
            Dropped?.Invoke(this, e);
        }
    }
}
