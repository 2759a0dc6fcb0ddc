/*
 * Keeps each painting's picture choice (file path, fit mode and background colour), keyed by
 * instance id, and converts it to and from a JSON save document with DataContractJsonSerializer.
 * Load replaces the whole store from a string and rejects the entire document on a bad schema, a
 * bad record or a duplicate id. Set and Remove edit single records, and Serialize writes the
 * records back sorted by id. Default values are stored as null so that EmitDefaultValue=false
 * leaves them out of the JSON, and the read-only properties map null back to the default. Writable
 * turns false when a load fails and turns true again on Reset or on any edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace CustomPaintings
{
    // One value per painting identity (instance id, prefab)
    [DataContract]
    internal sealed class PictureRecord
    {
        /// <summary>
        /// Set stores a background equal to this as null, and BackgroundColor returns this value
        /// for null.
        /// </summary>
        public const string DefaultBackground = "#000000";

        [DataMember]
        public int InstanceId;

        [DataMember]
        public int PrefabIndex;

        [DataMember]
        public string Path;

        /// <summary>
        /// Null means Fill, and EmitDefaultValue=false then omits the member from the JSON.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Mode;

        [DataMember(EmitDefaultValue = false)]
        public string Background;

        /// <summary>
        /// A missing Mode, or a name that no FitMode member has, falls back to Fill instead of
        /// throwing. Enum.IsDefined matches names case-sensitively.
        /// </summary>
        public FitMode FitMode
        {
            get
            {
                return Mode != null && Enum.IsDefined(typeof(FitMode), Mode)
                    ? (FitMode)Enum.Parse(typeof(FitMode), Mode)
                    : FitMode.Fill;
            }
        }

        public string BackgroundColor
        {
            get { return Background ?? DefaultBackground; }
        }
    }

    [DataContract]
    internal sealed class PictureSaveDocument
    {
        /// <summary>
        /// With IsRequired, ReadObject throws SerializationException when the member is absent, and
        /// Load catches that exception.
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Schema = 1;

        [DataMember(IsRequired = true)]
        public List<PictureRecord> Pictures = new List<PictureRecord>();
    }

    internal sealed class PictureStore
    {
        public const string Key = "com.mellavex.sailwind.custompaintings";

        // Known picture count
        public int Count { get { return records.Count; } }

        // False after a corrupt save was loaded, until the next change
        public bool Writable { get; private set; } = true;

        // Why the save could not be read
        public string Problem { get; private set; } = "";

        /// <summary>
        /// Keyed by instance id, so there is at most one record per painting; the prefab is
        /// compared only on lookup in TryGet.
        /// </summary>
        private readonly Dictionary<int, PictureRecord> records =
            new Dictionary<int, PictureRecord>();

        public void Reset()
        {
            records.Clear();
            Writable = true;
            Problem = "";
        }

        // A corrupt document loads nothing and blocks writing, so that saving once
        // does not overwrite the pictures it held
        public bool Load(string json)
        {
            // Resetting first means a failed load never leaves old records behind. A null or empty
            // string counts as a valid save with no pictures.
            Reset();
            if (string.IsNullOrEmpty(json)) return true;
            try
            {
                PictureSaveDocument document;
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    document = (PictureSaveDocument)new DataContractJsonSerializer(
                        typeof(PictureSaveDocument)).ReadObject(stream);
                }
                if (document == null || document.Schema != 1 || document.Pictures == null)
                    throw new SerializationException("unsupported picture save schema");
                foreach (PictureRecord record in document.Pictures)
                {
                    // A zero id or an empty path makes the whole load fail, not just that one
                    // record.
                    if (record == null || record.InstanceId == 0 ||
                        string.IsNullOrEmpty(record.Path))
                        throw new SerializationException("invalid picture record");
                    // Duplicates are rejected rather than letting the last one win.
                    if (records.ContainsKey(record.InstanceId))
                        throw new SerializationException("duplicate picture identity");
                    records.Add(record.InstanceId, record);
                }
                return true;
            }
            catch (Exception ex) when (ex is SerializationException ||
                                       ex is ArgumentException ||
                                       ex is System.Xml.XmlException ||
                                       ex is FormatException ||
                                       ex is InvalidCastException)
            {
                // Clearing again discards records added before the bad one, so two valid records
                // followed by a duplicate leave zero records, not two.
                records.Clear();
                Writable = false;
                Problem = ex.Message;
                return false;
            }
        }

        public string Serialize()
        {
            PictureSaveDocument document = new PictureSaveDocument();
            // Sorting by id makes the output order independent of the dictionary's order, so the
            // same content yields the same JSON.
            document.Pictures.AddRange(records.Values);
            document.Pictures.Sort((a, b) => a.InstanceId.CompareTo(b.InstanceId));
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(PictureSaveDocument)).WriteObject(
                    stream, document);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// When the id matches but the prefab differs, the lookup counts as not found and record is
        /// null.
        /// </summary>
        public bool TryGet(int instanceId, int prefabIndex, out PictureRecord record)
        {
            if (records.TryGetValue(instanceId, out record) &&
                record.PrefabIndex == prefabIndex)
                return true;
            record = null;
            return false;
        }

        // A fresh record per change
        public void Set(int instanceId, int prefabIndex, string path, FitMode mode,
                        string background)
        {
            // Any edit re-enables writing, even after a failed load, so the user's change can
            // replace the unreadable save.
            Writable = true;
            // Defaults are stored as null: Fill with "#000000" is saved with only the id, prefab
            // and path.
            records[instanceId] = new PictureRecord
            {
                InstanceId = instanceId,
                PrefabIndex = prefabIndex,
                Path = path,
                Mode = mode == FitMode.Fill ? null : mode.ToString(),
                Background = background == null || background == PictureRecord.DefaultBackground
                    ? null : background
            };
        }

        public void Remove(int instanceId)
        {
            // Writable is set even when the id was not present.
            Writable = true;
            records.Remove(instanceId);
        }
    }
}
