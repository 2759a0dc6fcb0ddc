/*
 * Re-rolls the picture of each registered random painting from a Unity component. Request reuses a
 * cached listing of the painting's source, joins a listing already being read, or starts a
 * thread-pool job. Each frame, Update first hands finished listings to the paintings waiting for
 * them and then advances the timers. Tick uses either per-painting intervals or, when
 * ChangeAllPaintings is set, one shared RandomInterval that re-reads every source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace CustomPaintings {

// Random-source paintings are re-rolled here on a timer. Listing a source can be slow,
// so the listing happens on a worker and only the chosen pick is applied back on
// Unity's thread.
internal sealed class RandomPictures : MonoBehaviour {
    private readonly List<PaintingPicture> paintings = new List<PaintingPicture>();
    // One source could be driving many paintings, so listings are keyed per source (case-insensitive) and cached; a painting still gets a fresh roll, the listing just isn't re-read from disk.
    private readonly Dictionary<string, List<string>> listings = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paintings waiting for a listing that is being read; an entry for a source marks a job in
    /// flight, so a second job is never started for that source.
    /// </summary>
    private readonly Dictionary<string, List<PaintingPicture>> waiting = new Dictionary<string, List<PaintingPicture>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Worker results; the pool thread adds to this list under its lock, and DeliverFinished drains
    /// it under the same lock.
    /// </summary>
    private readonly List<KeyValuePair<string, List<string>>> finished = new List<KeyValuePair<string, List<string>>>();
    private readonly System.Random random = new System.Random();
    // The interval timer accumulates real-time seconds per painting, so paintings with different intervals keep independent clocks.
    private readonly Dictionary<PaintingPicture, float> timers = new Dictionary<PaintingPicture, float>();
    private float elapsed;

    internal static RandomPictures Instance { get; private set; }
    private void Awake() { Instance = this; }

    public void Add(PaintingPicture painting) { if (!paintings.Contains(painting)) paintings.Add(painting); }
    public void Remove(PaintingPicture painting) { paintings.Remove(painting); timers.Remove(painting); }
    public void Restart(PaintingPicture painting) { timers.Remove(painting); }

    /// <summary>
    /// Leaves waiting and finished alone, so listings already being read still reach their
    /// paintings.
    /// </summary>
    public void Reset() { listings.Clear(); timers.Clear(); elapsed = 0f; }

    // Rescan drops the cached listing for the source so it is read again.
    public void Request(PaintingPicture painting, bool rescan = false) {
        string source = painting.Source;
        if (source == null) return;
        if (rescan) listings.Remove(source);
        List<string> listing;
        if (listings.TryGetValue(source, out listing)) { Deliver(painting, listing); return; }
        List<PaintingPicture> queue;
        if (waiting.TryGetValue(source, out queue)) { if (!queue.Contains(painting)) queue.Add(painting); return; }
        waiting[source] = new List<PaintingPicture> { painting };
        ThreadPool.QueueUserWorkItem(delegate {
            List<string> result;
            // A failing read yields an empty listing, so the waiting paintings are still answered
            // and the source is not left marked as in flight.
            try { result = PictureLibrary.Collect(source); } catch (Exception) { result = new List<string>(); }
            lock (finished) finished.Add(new KeyValuePair<string, List<string>>(source, result));
        });
    }

    private void Deliver(PaintingPicture painting, List<string> listing) {
        // A painting that stopped being random while its listing was read is skipped.
        if (painting == null || !painting.IsRandom) return;
        // Exclusions are applied at delivery, so the cached listing stays complete.
        List<string> excluded = painting.Excluded;
        List<string> eligible = excluded.Count == 0 ? listing : listing.FindAll(delegate(string path) { return !PictureLibrary.IsExcluded(path, excluded); });
        painting.ShowRandom(PictureLibrary.NextRandom(eligible, painting.Path, painting.Shown, random));
    }

    private void Update() {
        if (finished.Count > 0) DeliverFinished();
        Tick();
    }

    private void DeliverFinished() {
        List<KeyValuePair<string, List<string>>> done;
        lock (finished) { done = new List<KeyValuePair<string, List<string>>>(finished); finished.Clear(); }
        foreach (KeyValuePair<string, List<string>> result in done) {
            listings[result.Key] = result.Value;
            List<PaintingPicture> queue;
            if (!waiting.TryGetValue(result.Key, out queue)) continue;
            waiting.Remove(result.Key);
            foreach (PaintingPicture painting in queue)
                if (painting != null && PictureLibrary.SamePath(painting.Source, result.Key)) Deliver(painting, result.Value);
        }
    }

    private void Tick() {
        if (paintings.Count == 0) return;
        // No re-rolls while a level is loading, the game is paused or the picker is open.
        if (!GameState.playing || GameState.currentlyLoading || Time.timeScale == 0f) return;
        if (PicturePicker.Instance != null && PicturePicker.Instance.IsOpen) return;
        // Unscaled time keeps slow motion from stretching intervals, and a full pause is already
        // caught above.
        float delta = Time.unscaledDeltaTime;
        paintings.RemoveAll(delegate(PaintingPicture painting) { return painting == null; });
        if (!Plugin.ChangeAllPaintings) {
            foreach (PaintingPicture painting in paintings.ToArray()) {
                if (painting.Interval <= 0) continue;
                float accumulated; timers.TryGetValue(painting, out accumulated);
                accumulated += delta;
                // Interval is in minutes: 5 fires after 300 accumulated seconds, resets the clock
                // and rescans that painting's source.
                if (accumulated >= painting.Interval * 60f) { accumulated = 0f; Request(painting, true); }
                timers[painting] = accumulated;
            }
            return;
        }
        int interval = Plugin.RandomInterval;
        if (interval <= 0) return;
        elapsed += delta;
        if (elapsed < interval * 60f) return;
        elapsed = 0f;
        // With all listings cleared, the first painting of each source starts one fresh read and
        // the rest join its waiting queue.
        listings.Clear();
        foreach (PaintingPicture painting in paintings.ToArray()) Request(painting);
    }
}
}
