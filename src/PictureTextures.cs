/*
 * Owners call Acquire and Release per path. The pictures dictionary counts owners per entry, and a
 * texture whose last owner leaves moves to the kept list for reuse. That list is evicted oldest
 * first once an estimated byte total exceeds its budget. All decoding runs in a single Work
 * coroutine, which checks the picture queue before the thumbnail list on each pass, so thumbnails
 * wait behind full pictures. Decode fetches the file through a file URI, ReadBack resamples it to
 * the size limit, and results reach owners through OnPictureReady or OnPictureFailed. The Loading
 * and ReloadQueued flags and the working flag keep a path from being queued twice and stop a
 * second Work from starting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace CustomPaintings
{
    // Loads and caches pictures off-disk on coroutines, shared by every frame
    // showing the same file. One decode at a time; a failed file is remembered
    // as failed. Textures are uploaded on a later frame, then optionally
    // compressed on the next one before the owners receive the final texture.
    internal sealed class PictureTextures : MonoBehaviour
    {
        /// <summary>
        /// Per-path state. Loading is true from the moment the path is queued until LoadPicture
        /// finishes, and Enqueue skips the entry during that time.
        /// </summary>
        private sealed class Entry
        {
            public Texture2D Texture;
            public float Aspect;
            public bool Loading;
            public bool Failed;
            // A reload asked while this path was loading; reload when done
            public bool ReloadQueued;
            // Which file this texture was decoded from, and with which settings
            public string Stamp;
            /// <summary>
            /// These record the Plugin settings used for the decode, and TakeKept compares them
            /// with the current ones.
            /// </summary>
            public int MaxSize;
            public bool Compressed;
            public readonly HashSet<PaintingPicture> Owners = new HashSet<PaintingPicture>();
        }

        /// <summary>
        /// Case-insensitive keys, so paths that differ only in case share one entry and one
        /// texture.
        /// </summary>
        private readonly Dictionary<string, Entry> pictures =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // Textures whose last owner let go, oldest first, capped by KeptBytes
        private readonly List<KeyValuePair<string, Entry>> kept =
            new List<KeyValuePair<string, Entry>>();
        /// <summary>
        /// Paths waiting for a full decode. If an entry was removed before its path is dequeued,
        /// LoadPicture does nothing for it.
        /// </summary>
        private readonly Queue<string> pictureQueue = new Queue<string>();
        private readonly Dictionary<string, Texture2D> thumbnails =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> failedThumbnails =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each WantThumbnails call replaces this list, so only the most recently requested set is
        /// decoded.
        /// </summary>
        private readonly List<string> wantedThumbnails = new List<string>();

        internal static PictureTextures Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        public void Acquire(string path, PaintingPicture owner)
        {
            Entry entry;
            if (!pictures.TryGetValue(path, out entry))
            {
                // A texture still in kept is reused when it is current; otherwise a fresh Entry is
                // created and will be decoded.
                entry = TakeKept(path) ?? new Entry();
                pictures.Add(path, entry);
            }
            entry.Owners.Add(owner);

            // A ready texture is handed over at once. Otherwise Failed is cleared so a file that
            // failed before gets another try, and Enqueue ignores the entry if it is already
            // loading.
            if (entry.Texture != null) owner.OnPictureReady(entry.Texture, entry.Aspect);
            else
            {
                entry.Failed = false;
                Enqueue(path, entry);
            }
        }

        public void Release(string path, PaintingPicture owner)
        {
            Entry entry;
            if (path == null || !pictures.TryGetValue(path, out entry)) return;
            entry.Owners.Remove(owner);
            // A loading entry stays in pictures so LoadPicture can find it; LoadPicture removes it
            // itself if no owners remain.
            if (entry.Owners.Count > 0 || entry.Loading) return;
            pictures.Remove(path);
            // Only entries that have a texture go to kept; failed or undecoded entries are simply
            // dropped.
            if (entry.Texture != null) Keep(path, entry);
        }

        private void Keep(string path, Entry entry)
        {
            // The total is recomputed over the whole list. With the 16 MiB budget, three 8 MiB
            // textures reach 24 MiB, so the oldest is evicted and the loop stops at 16 MiB. A
            // single 20 MiB texture is destroyed straight away.
            kept.Add(new KeyValuePair<string, Entry>(path, entry));
            long bytes = 0;
            foreach (KeyValuePair<string, Entry> pair in kept) bytes += Bytes(pair.Value.Texture);
            while (bytes > KeptBytes && kept.Count > 0)
            {
                bytes -= Bytes(kept[0].Value.Texture);
                Destroy(kept[0].Value.Texture);
                kept.RemoveAt(0);
            }
        }

        private Entry TakeKept(string path)
        {
            // Compared case-insensitively, matching the pictures dictionary.
            int index = kept.FindIndex(pair => string.Equals(pair.Key, path, StringComparison.OrdinalIgnoreCase));
            if (index < 0) return null;
            Entry entry = kept[index].Value;
            kept.RemoveAt(index);
            // A file changed since it was decoded, or the settings did, is a new
            // picture. The stamp is null when the file cannot be read
            if (entry.Texture != null && entry.MaxSize == Plugin.MaxSize &&
                entry.Compressed == Plugin.Compress &&
                entry.Stamp != null && entry.Stamp == Stamp(path))
                return entry;
            // A stale texture is destroyed here, so the caller creates a new Entry and decodes the
            // file again.
            if (entry.Texture != null) Destroy(entry.Texture);
            return null;
        }

        private void DropKept()
        {
            foreach (KeyValuePair<string, Entry> pair in kept)
                if (pair.Value.Texture != null) Destroy(pair.Value.Texture);
            kept.Clear();
        }

        /// <summary>
        /// Estimates memory use. DXT1 is counted as half a byte per pixel, DXT5 as one byte, and
        /// every other format as three bytes like RGB24; a mip chain adds a third. For example,
        /// 1024x1024 RGB24 with mips gives 3,145,728 × 4/3 = 4,194,304 bytes.
        /// </summary>
        private static long Bytes(Texture2D texture)
        {
            if (texture == null) return 0;
            long pixels = (long)texture.width * texture.height;
            long bytes = texture.format == TextureFormat.DXT1 ? pixels / 2
                       : texture.format == TextureFormat.DXT5 ? pixels
                       : pixels * 3;
            return texture.mipmapCount > 1 ? bytes * 4 / 3 : bytes;
        }

        // Write time and size both, so an overwrite is noticed; null when the file
        // is missing or cannot be read
        private static string Stamp(string path)
        {
            try
            {
                FileInfo file = new FileInfo(path);
                // The result looks like "ticks:length", so a rewrite that keeps the size but
                // changes the time, or the reverse, still gives a different stamp.
                return file.Exists ? file.LastWriteTimeUtc.Ticks + ":" + file.Length
                                   : null;
            }
            catch { return null; }
        }

        public void ReloadAll()
        {
            // Kept textures carry the old settings; the next owner decodes afresh
            DropKept();
            // Each live entry is decoded again; entries that are mid-decode are marked to reload
            // once their current decode ends.
            foreach (KeyValuePair<string, Entry> pair in pictures)
                ReloadEntry(pair.Key, pair.Value);
        }

        private void ReloadEntry(string path, Entry entry)
        {
            // Cleared so that any failure reported afterwards comes from the new decode.
            entry.Failed = false;
            if (entry.Loading)
            {
                // The path is not queued a second time; LoadPicture calls ReloadEntry again when
                // it finishes, so the new settings take effect.
                entry.ReloadQueued = true;
                return;
            }
            Enqueue(path, entry);
        }

        // Decoded at ThumbnailSide; null until ready
        public Texture2D Thumbnail(string path)
        {
            Texture2D thumbnail;
            // TryGetValue leaves thumbnail null when the path is absent.
            thumbnails.TryGetValue(path, out thumbnail);
            return thumbnail;
        }

        public bool ThumbnailFailed(string path) { return failedThumbnails.Contains(path); }

        public void ClearThumbnails()
        {
            wantedThumbnails.Clear();
            foreach (Texture2D thumbnail in thumbnails.Values) Destroy(thumbnail);
            thumbnails.Clear();
            failedThumbnails.Clear();
        }

        public void WantThumbnails(List<string> paths)
        {
            wantedThumbnails.Clear();
            // Paths that are already cached, have already failed, or are decoding now are skipped.
            // Failed paths stay skipped until ClearThumbnails runs.
            foreach (string path in paths)
                if (!thumbnails.ContainsKey(path) && !failedThumbnails.Contains(path) &&
                    !string.Equals(path, loadingThumbnail, StringComparison.OrdinalIgnoreCase))
                    wantedThumbnails.Add(path);
            // Bound the cache by what is on screen now, not by what was decoded
            // while scrolling
            if (thumbnails.Count > KeptThumbnails)
            {
                HashSet<string> shown = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
                // The keys are copied because removing entries while enumerating the dictionary
                // would throw. Only thumbnails that are not shown are evicted, so if more than 60
                // are shown the cache stays above the cap.
                foreach (string path in new List<string>(thumbnails.Keys))
                {
                    if (thumbnails.Count <= KeptThumbnails) break;
                    if (!shown.Contains(path))
                    {
                        Destroy(thumbnails[path]);
                        thumbnails.Remove(path);
                    }
                }
            }
            Pump();
        }

        /// <summary>
        /// The side limit that LoadThumbnail passes to Decode.
        /// </summary>
        public const int ThumbnailSide = 192;
        /// <summary>
        /// A 16 MiB budget for kept textures, measured with Bytes.
        /// </summary>
        private const long KeptBytes = 16L * 1024 * 1024;
        private const int KeptThumbnails = 60;

        /// <summary>
        /// True while Work runs; Pump checks it so that only one Work coroutine exists at a time.
        /// </summary>
        private bool working;

        private void Enqueue(string path, Entry entry)
        {
            if (entry.Loading) return;
            entry.Loading = true;
            pictureQueue.Enqueue(path);
            Pump();
        }

        private void Pump()
        {
            if (working) return;
            // Work is started only when there is something to decode.
            if (pictureQueue.Count > 0 || wantedThumbnails.Count > 0) StartCoroutine(Work());
        }

        private IEnumerator Work()
        {
            working = true;
            // The finally block clears working when Work ends, so later Pump calls can start a new
            // Work.
            try
            {
                while (true)
                {
                    if (pictureQueue.Count > 0)
                    {
                        string path = pictureQueue.Dequeue();
                        // Yielding an IEnumerator runs LoadPicture as a nested coroutine to its
                        // end before the loop continues.
                        yield return LoadPicture(path);
                    }
                    else if (wantedThumbnails.Count > 0)
                    {
                        string path = wantedThumbnails[0];
                        wantedThumbnails.RemoveAt(0);
                        yield return LoadThumbnail(path);
                    }
                    else break;
                    // Yield between decodes rather than blocking the main thread
                    // for a whole batch
                    yield return null;
                }
            }
            finally { working = false; }
        }

        private IEnumerator LoadPicture(string path)
        {
            Entry entry;
            // The entry was removed meanwhile, for example by the owner-less cleanup of an earlier
            // decode of the same path.
            if (!pictures.TryGetValue(path, out entry)) yield break;

            Texture2D result = null;
            float aspect = 0f;
            // The stamp and settings are captured before decoding, so they describe the file as it
            // was when the decode began; a file changed during the decode then fails the TakeKept
            // check later.
            string stamp = Stamp(path);
            int maxSize = Plugin.MaxSize;
            bool compressed = Plugin.Compress;
            yield return Decode(path, maxSize, true, compressed, (texture, sourceAspect) =>
            {
                result = texture;
                aspect = sourceAspect;
            });
            // Loading is cleared before the checks below, so a reload issued from an owner's
            // callback can queue the path again.
            entry.Loading = false;

            // Everyone left while this decoded
            if (entry.Owners.Count == 0)
            {
                // Release skipped removing this entry while it was loading, so the cleanup happens
                // here.
                if (result != null) Destroy(result);
                if (entry.Texture != null) Destroy(entry.Texture);
                pictures.Remove(path);
                yield break;
            }

            bool reload = entry.ReloadQueued;
            entry.ReloadQueued = false;
            if (result == null)
            {
                // A failed reload must not blank a painting that has pixels; only a
                // first decode reports the failure
                if (entry.Texture == null)
                {
                    entry.Failed = true;
                    // The owner set is copied because a callback may call Release or Acquire and
                    // change the set while it is being enumerated.
                    foreach (PaintingPicture owner in new List<PaintingPicture>(entry.Owners))
                        owner.OnPictureFailed();
                }
            }
            else
            {
                Texture2D old = entry.Texture;
                entry.Texture = result;
                entry.Aspect = aspect;
                entry.Stamp = stamp;
                entry.MaxSize = maxSize;
                entry.Compressed = compressed;
                foreach (PaintingPicture owner in new List<PaintingPicture>(entry.Owners))
                    owner.OnPictureReady(result, aspect);
                // The owners have all switched to the new texture
                if (old != null) Destroy(old);
            }
            // The queued reload starts only now, so it picks up the settings current at this
            // point.
            if (reload) ReloadEntry(path, entry);
        }

        private string loadingThumbnail;

        // Decodes straight to thumbnail size and keeps nothing else; results that
        // arrive after the picker closed are dropped
        private IEnumerator LoadThumbnail(string path)
        {
            Texture2D result = null;
            // WantThumbnails reads this field to skip the path that is decoding now.
            loadingThumbnail = path;
            yield return Decode(path, ThumbnailSide, false, true, (texture, _) => result = texture);
            loadingThumbnail = null;
            // A path can be submitted again before its current decode finishes.
            // The duplicate already published the cache entry.
            if (result != null && thumbnails.ContainsKey(path))
            {
                Destroy(result);
                yield break;
            }
            // A result is discarded when no picker exists or the picker is closed.
            if (result != null &&
                (PicturePicker.Instance == null || !PicturePicker.Instance.IsOpen))
            {
                Destroy(result);
                yield break;
            }
            // A null result marks the path as failed, and WantThumbnails will not request it
            // again.
            if (result != null) thumbnails[path] = result;
            else failedThumbnails.Add(path);
        }

        // UnityWebRequest decodes the file off the main thread into a non-readable
        // texture. It is resampled through a render texture to fit maxSide, then
        // uploaded and optionally compressed on later frames
        private static IEnumerator Decode(string path, int maxSide, bool mipmaps, bool compress,
                                          Action<Texture2D, float> done)
        {
            string uri;
            // GetFullPath plus Uri gives a file URI for UnityWebRequest. A path these cannot
            // handle throws and is reported as a failed decode.
            try { uri = new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri; }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Not a usable picture path " + path + ": " + ex.Message);
                done(null, 0f);
                yield break;
            }

            Texture2D texture;
            float aspect;
            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture(uri, true))
            {
                yield return request.SendWebRequest();
                // ReadBack runs inside the using block, so the request is disposed only after its
                // texture has been read out.
                texture = ReadBack(path, request, maxSide, mipmaps, out aspect);
            }
            if (texture == null)
            {
                done(null, 0f);
                yield break;
            }

            bool finished = false;
            try
            {
                yield return null;
                // The upload waits one frame after the resample. Apply builds mips if asked, and
                // when no compression follows it makes the texture non-readable so the CPU copy is
                // released; compression needs the copy, so it is kept in that case.
                if (!Step(path, () => texture.Apply(mipmaps, !compress))) yield break;
                if (compress)
                {
                    yield return null;
                    if (!Step(path, () =>
                    {
                        // Fast-quality compression, then an upload without rebuilding mips that
                        // also makes the texture non-readable.
                        texture.Compress(false);
                        texture.Apply(false, true);
                    })) yield break;
                }
                finished = true;
            }
            finally
            {
                // When a Step fails, the texture is destroyed here.
                if (!finished && texture != null) Destroy(texture);
            }
            // After a failed Step, done is never called, so the caller's result stays null, which
            // both callers treat as a failure.
            done(texture, aspect);
        }

        private static bool Step(string path, Action action)
        {
            try { action(); return true; }
            catch (Exception ex)
            {
                // Any exception from the action is logged and turned into false.
                Plugin.Log.LogWarning("Could not prepare picture " + path + ": " + ex.Message);
                return false;
            }
        }

        private static Texture2D ReadBack(string path, UnityWebRequest request, int maxSide,
                                          bool mipmaps, out float aspect)
        {
            aspect = 0f;
            Texture2D source = null;
            try
            {
                // A missing or unreadable file shows up through these flags rather than as an
                // exception.
                if (request.isNetworkError || request.isHttpError)
                {
                    Plugin.Log.LogWarning("Could not read picture " + path + ": " + request.error);
                    return null;
                }
                source = DownloadHandlerTexture.GetContent(request);
                if (source == null || source.width <= 0 || source.height <= 0)
                {
                    Plugin.Log.LogWarning("Could not decode picture " + path);
                    return null;
                }
                // The aspect ratio is taken from the source, so rounding of the target size does
                // not change it; 4000x3000 gives 1.3333.
                aspect = (float)source.width / source.height;
                int width, height;
                PictureFit.TargetSize(source.width, source.height, maxSide, out width, out height);
                return Resample(source, width, height, mipmaps);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not prepare picture " + path + ": " + ex.Message);
                return null;
            }
            finally
            {
                // The source is always destroyed, because Resample reads its pixels into a
                // separate texture.
                if (source != null) Destroy(source);
            }
        }

        private static Texture2D Resample(Texture source, int width, int height, bool mipmaps)
        {
            RenderTexture halved = null, final = null;
            Texture2D result = null;
            // The active render texture is saved because ReadPixels needs a different one to be
            // active.
            RenderTexture old = RenderTexture.active;
            try
            {
                // Repeated 2x steps when the source is big: a single bilinear blit
                // would skip source pixels
                Texture step = source;
                int w = source.width, h = source.height;
                // For a 4000x3000 source and a 1000x750 target, the loop halves to 2000x1500 and
                // then 1000x750, and that result is used directly. For an 800x600 target, the loop
                // stops at 1000x750 and a final blit scales it to 800x600.
                while (w / 2 >= width && h / 2 >= height)
                {
                    w /= 2;
                    h /= 2;
                    RenderTexture next = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                                                                    RenderTextureReadWrite.sRGB);
                    next.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(step, next);
                    // The previous intermediate is released only after it has been blitted into
                    // the next one.
                    if (halved != null) RenderTexture.ReleaseTemporary(halved);
                    step = halved = next;
                }
                if (halved != null && w == width && h == height)
                {
                    final = halved;
                    halved = null;
                }
                else
                {
                    final = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                                                       RenderTextureReadWrite.sRGB);
                    Graphics.Blit(step, final);
                }
                // RGB24 drops alpha, and the final false requests sRGB rather than linear data.
                result = new Texture2D(width, height, TextureFormat.RGB24, mipmaps, false);
                RenderTexture.active = final;
                // ReadPixels copies the active render texture into the CPU-side pixels; the upload
                // to the GPU happens later through Apply in Decode.
                result.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                RenderTexture.active = old;
                result.wrapMode = TextureWrapMode.Clamp;
                result.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
                result.anisoLevel = mipmaps ? 4 : 0;
                // result is nulled so the finally block does not destroy the texture being
                // returned; if an exception occurs earlier, the finally block still destroys it.
                Texture2D returned = result;
                result = null;
                return returned;
            }
            finally
            {
                RenderTexture.active = old;
                if (halved != null) RenderTexture.ReleaseTemporary(halved);
                if (final != null) RenderTexture.ReleaseTemporary(final);
                if (result != null) Destroy(result);
            }
        }
    }
}
