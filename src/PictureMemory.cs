/*
 * Keeps per-picture rotations and an exclusion list in memory and converts them to and from a
 * small JSON document. Paths are stored in the form PictureLibrary.Normalize returns and are
 * looked up case-insensitively, and zero rotations are never stored. A failed Load empties both
 * collections and turns Writable off, with the reason in Problem; any later SetRotation or
 * ToggleExcluded turns it back on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

namespace CustomPaintings {

[DataContract]
internal sealed class RotationRecord {
    [DataMember] public string Path;
    [DataMember] public int Rotation;
}

[DataContract]
internal sealed class PictureMemoryDocument {
    /// <summary>
    /// Load rejects any document whose Schema is not 1, and IsRequired makes a document without a
    /// Schema member fail to read.
    /// </summary>
    [DataMember(IsRequired = true)] public int Schema = 1;
    [DataMember] public List<RotationRecord> Rotations = new List<RotationRecord>();
    [DataMember] public List<string> Excluded = new List<string>();
}

internal sealed class PictureMemory {
    private readonly Dictionary<string, int> rotations = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public List<string> Excluded { get; } = new List<string>();
    public bool Writable { get; private set; } = true;
    public string Problem { get; private set; } = "";

    // A bad file disables writes rather than letting a fallback save discard the
    // saved rotations and exclusions after the format gets damaged.
    public bool Load(string json) {
        // Each load starts from empty state, so null or empty text means nothing is saved and
        // counts as success.
        rotations.Clear(); Excluded.Clear(); Writable = true; Problem = "";
        if (string.IsNullOrEmpty(json)) return true;
        try {
            PictureMemoryDocument document;
            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                document = (PictureMemoryDocument)new DataContractJsonSerializer(typeof(PictureMemoryDocument)).ReadObject(stream);
            if (document == null || document.Schema != 1) throw new SerializationException("unsupported picture settings schema");
            foreach (RotationRecord record in document.Rotations ?? new List<RotationRecord>()) {
                if (record == null || string.IsNullOrEmpty(record.Path)) continue;
                int degrees = PictureFit.Rotation(record.Rotation);
                if (degrees != 0) rotations[PictureLibrary.Normalize(record.Path)] = degrees;
            }
            foreach (string path in document.Excluded ?? new List<string>())
                if (!string.IsNullOrEmpty(path) && !Excluded.Exists(delegate(string entry) { return PictureLibrary.SamePath(entry, path); })) Excluded.Add(PictureLibrary.Normalize(path));
            return true;
        } catch (Exception ex) when (ex is SerializationException || ex is ArgumentException || ex is XmlException || ex is FormatException || ex is InvalidCastException) {
            rotations.Clear(); Excluded.Clear();
            Writable = false; Problem = ex.Message;
            return false;
        }
    }

    public string Serialize() {
        PictureMemoryDocument document = new PictureMemoryDocument();
        foreach (KeyValuePair<string, int> entry in rotations) document.Rotations.Add(new RotationRecord { Path = entry.Key, Rotation = entry.Value });
        // Rotations are sorted by path so the same settings always serialize to the same text;
        // exclusions keep their insertion order.
        document.Rotations.Sort(delegate(RotationRecord a, RotationRecord b) { return string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase); });
        document.Excluded.AddRange(Excluded);
        using (MemoryStream stream = new MemoryStream()) {
            new DataContractJsonSerializer(typeof(PictureMemoryDocument)).WriteObject(stream, document);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }

    /// <summary>
    /// Returns 0 for a null path or for a path with no stored rotation.
    /// </summary>
    public int Rotation(string path) { int degrees; return path != null && rotations.TryGetValue(PictureLibrary.Normalize(path), out degrees) ? degrees : 0; }
    public void SetRotation(string path, int degrees) {
        // A deliberate edit re-enables saving even after a failed load.
        Writable = true;
        degrees = PictureFit.Rotation(degrees);
        if (degrees == 0) rotations.Remove(PictureLibrary.Normalize(path));
        else rotations[PictureLibrary.Normalize(path)] = degrees;
    }
    public void ToggleExcluded(string path) { Writable = true; PictureLibrary.ToggleExcluded(Excluded, path); }
}
}
