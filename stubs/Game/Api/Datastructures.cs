// Game stand-in: tree attributes, JSON objects and small holders.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public class BoolRef { public bool value; }

    public interface IAttribute
    {
        object GetValue();
        IAttribute Clone();
    }

    public class ScalarAttribute<T>(T value) : IAttribute
    {
        public T value = value;
        public object GetValue() => value;
        public virtual IAttribute Clone() => (IAttribute)MemberwiseClone();
        public override string ToString() => value?.ToString();
    }

    public class IntAttribute(int v) : ScalarAttribute<int>(v) { public IntAttribute() : this(0) { } }
    public class LongAttribute(long v) : ScalarAttribute<long>(v) { public LongAttribute() : this(0) { } }
    public class FloatAttribute(float v) : ScalarAttribute<float>(v) { public FloatAttribute() : this(0) { } }
    public class DoubleAttribute(double v) : ScalarAttribute<double>(v) { public DoubleAttribute() : this(0) { } }
    public class BoolAttribute(bool v) : ScalarAttribute<bool>(v) { public BoolAttribute() : this(false) { } }
    public class StringAttribute(string v) : ScalarAttribute<string>(v) { public StringAttribute() : this(null) { } }
    public class ByteArrayAttribute(byte[] v) : ScalarAttribute<byte[]>(v) { public ByteArrayAttribute() : this(null) { } }
    public class StringArrayAttribute(string[] v) : ScalarAttribute<string[]>(v) { public StringArrayAttribute() : this(null) { } }
    public class ItemstackAttribute(ItemStack v) : ScalarAttribute<ItemStack>(v)
    {
        public ItemstackAttribute() : this(null) { }
        public override IAttribute Clone() => new ItemstackAttribute(value?.Clone());
    }

    public interface ITreeAttribute : IAttribute, IEnumerable<KeyValuePair<string, IAttribute>>
    {
        IAttribute this[string key] { get; set; }
        int Count { get; }
        string[] Keys { get; }
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        int GetInt(string key, int defaultValue = 0);
        int? TryGetInt(string key);
        long GetLong(string key, long defaultValue = 0);
        float GetFloat(string key, float defaultValue = 0);
        float? TryGetFloat(string key);
        double GetDouble(string key, double defaultValue = 0);
        double? TryGetDouble(string key);
        bool GetBool(string key, bool defaultValue = false);
        bool? TryGetBool(string key);
        string GetString(string key, string defaultValue = null);
        byte[] GetBytes(string key, byte[] defaultValue = null);
        string[] GetStringArray(string key, string[] defaultValue = null);
        ItemStack GetItemstack(string key, ItemStack defaultValue = null);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        void SetInt(string key, int value);
        void SetLong(string key, long value);
        void SetFloat(string key, float value);
        void SetDouble(string key, double value);
        void SetBool(string key, bool value);
        void SetString(string key, string value);
        void SetBytes(string key, byte[] value);
        void SetStringArray(string key, string[] value);
        void SetItemstack(string key, ItemStack value);
        new ITreeAttribute Clone();
        void MergeTree(ITreeAttribute tree);
        void ToBytes(BinaryWriter stream);
    }

    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, IAttribute> attributes = new();

        public virtual IAttribute this[string key]
        {
            get => attributes.TryGetValue(key, out var a) ? a : null;
            set { attributes[key] = value; OnModified(key); }
        }
        public int Count => attributes.Count;
        public string[] Keys => attributes.Keys.ToArray();
        public bool HasAttribute(string key) => attributes.ContainsKey(key);
        public virtual void RemoveAttribute(string key) { if (attributes.Remove(key)) OnModified(key); }
        protected virtual void OnModified(string key) { }

        private T Val<T>(string key, T def) => attributes.TryGetValue(key, out var a) && a.GetValue() is T v ? v : def;
        private T? Try<T>(string key) where T : struct => attributes.TryGetValue(key, out var a) && a.GetValue() is T v ? v : null;

        public int GetInt(string key, int defaultValue = 0) => attributes.TryGetValue(key, out var a) ? Convert.ToInt32(a.GetValue()) : defaultValue;
        public int? TryGetInt(string key) => attributes.TryGetValue(key, out var a) ? Convert.ToInt32(a.GetValue()) : null;
        public long GetLong(string key, long defaultValue = 0) => attributes.TryGetValue(key, out var a) ? Convert.ToInt64(a.GetValue()) : defaultValue;
        public float GetFloat(string key, float defaultValue = 0) => attributes.TryGetValue(key, out var a) ? Convert.ToSingle(a.GetValue()) : defaultValue;
        public float? TryGetFloat(string key) => attributes.TryGetValue(key, out var a) ? Convert.ToSingle(a.GetValue()) : null;
        public double GetDouble(string key, double defaultValue = 0) => attributes.TryGetValue(key, out var a) ? Convert.ToDouble(a.GetValue()) : defaultValue;
        public double? TryGetDouble(string key) => attributes.TryGetValue(key, out var a) ? Convert.ToDouble(a.GetValue()) : null;
        public bool GetBool(string key, bool defaultValue = false) => Val(key, defaultValue);
        public bool? TryGetBool(string key) => Try<bool>(key);
        public string GetString(string key, string defaultValue = null) => Val(key, defaultValue);
        public byte[] GetBytes(string key, byte[] defaultValue = null) => Val(key, defaultValue);
        public string[] GetStringArray(string key, string[] defaultValue = null) => Val(key, defaultValue);
        public ItemStack GetItemstack(string key, ItemStack defaultValue = null) => Val(key, defaultValue);
        public ITreeAttribute GetTreeAttribute(string key) => this[key] as ITreeAttribute;
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (this[key] is ITreeAttribute t) return t;
            var n = new TreeAttribute();
            this[key] = n;
            return n;
        }
        public void SetInt(string key, int value) => this[key] = new IntAttribute(value);
        public void SetLong(string key, long value) => this[key] = new LongAttribute(value);
        public void SetFloat(string key, float value) => this[key] = new FloatAttribute(value);
        public void SetDouble(string key, double value) => this[key] = new DoubleAttribute(value);
        public void SetBool(string key, bool value) => this[key] = new BoolAttribute(value);
        public void SetString(string key, string value) => this[key] = new StringAttribute(value);
        public void SetBytes(string key, byte[] value) => this[key] = new ByteArrayAttribute(value);
        public void SetStringArray(string key, string[] value) => this[key] = new StringArrayAttribute(value);
        public void SetItemstack(string key, ItemStack value) => this[key] = new ItemstackAttribute(value);
        public void SetAttribute(string key, IAttribute value) => this[key] = value;

        public object GetValue() => this;
        IAttribute IAttribute.Clone() => Clone();
        public virtual ITreeAttribute Clone()
        {
            var t = new TreeAttribute();
            foreach (var kv in attributes) t.attributes[kv.Key] = kv.Value.Clone();
            return t;
        }
        public void MergeTree(ITreeAttribute tree) { foreach (var kv in tree) this[kv.Key] = kv.Value.Clone(); }
        public IEnumerator<KeyValuePair<string, IAttribute>> GetEnumerator() => attributes.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        // ---- a plain binary form, for the save game and for what the server sends the client ----
        public byte[] ToBytes()
        {
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) Write(w);
            return ms.ToArray();
        }
        public void ToBytes(BinaryWriter stream) => Write(stream);
        public void FromBytes(byte[] data)
        {
            attributes.Clear();
            if (data == null || data.Length == 0) return;
            using var r = new BinaryReader(new MemoryStream(data));
            Read(r);
        }
        public static TreeAttribute CreateFromBytes(byte[] data) { var t = new TreeAttribute(); t.FromBytes(data); return t; }

        /// <summary>
        /// This layout is the stub's own: an entry count, then key, type tag and value for each
        /// entry. It does not match the byte form of the game's TreeAttribute, so bytes written by
        /// the game can't be read here.
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write(attributes.Count);
            foreach (var kv in attributes)
            {
                w.Write(kv.Key);
                switch (kv.Value)
                {
                    case TreeAttribute t: w.Write((byte)1); t.Write(w); break;
                    case IntAttribute a: w.Write((byte)2); w.Write(a.value); break;
                    case LongAttribute a: w.Write((byte)3); w.Write(a.value); break;
                    case FloatAttribute a: w.Write((byte)4); w.Write(a.value); break;
                    case DoubleAttribute a: w.Write((byte)5); w.Write(a.value); break;
                    case BoolAttribute a: w.Write((byte)6); w.Write(a.value); break;
                    case StringAttribute a: w.Write((byte)7); w.Write(a.value != null); if (a.value != null) w.Write(a.value); break;
                    case ByteArrayAttribute a: w.Write((byte)8); w.Write(a.value?.Length ?? 0); w.Write(a.value ?? []); break;
                    case StringArrayAttribute a: w.Write((byte)9); w.Write(a.value?.Length ?? 0); foreach (var s in a.value ?? []) w.Write(s ?? ""); break;
                    case ItemstackAttribute a: w.Write((byte)10); w.Write(a.value != null); a.value?.ToBytes(w); break;
                    default: w.Write((byte)0); break;
                }
            }
        }
        public void Read(BinaryReader r)
        {
            int n = r.ReadInt32();
            for (int i = 0; i < n; i++)
            {
                var key = r.ReadString();
                IAttribute a = r.ReadByte() switch
                {
                    1 => ReadTree(r),
                    2 => new IntAttribute(r.ReadInt32()),
                    3 => new LongAttribute(r.ReadInt64()),
                    4 => new FloatAttribute(r.ReadSingle()),
                    5 => new DoubleAttribute(r.ReadDouble()),
                    6 => new BoolAttribute(r.ReadBoolean()),
                    7 => new StringAttribute(r.ReadBoolean() ? r.ReadString() : null),
                    8 => new ByteArrayAttribute(r.ReadBytes(r.ReadInt32())),
                    9 => new StringArrayAttribute(Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadString()).ToArray()),
                    10 => new ItemstackAttribute(r.ReadBoolean() ? new ItemStack(r) : null),
                    _ => null
                };
                if (a != null) attributes[key] = a;
            }
        }
        private static TreeAttribute ReadTree(BinaryReader r) { var t = new TreeAttribute(); t.Read(r); return t; }
    }

    /// <summary>A tree whose changes are noted, so the server can send it on.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        public bool Dirty;
        private readonly Dictionary<string, List<Action>> listeners = new();
        /// <summary>
        /// This stub keeps one flag and does not record which paths changed. The game's synced tree
        /// records the paths marked dirty so it can send partial updates.
        /// </summary>
        protected override void OnModified(string key)
        {
            Dirty = true;
            if (listeners.TryGetValue(key, out var l)) foreach (var a in l.ToArray()) a();
        }
        public void MarkPathDirty(string path) => OnModified(path);
        public void MarkAllDirty() => Dirty = true;
        public void RegisterModifiedListener(string key, Action listener)
        {
            if (!listeners.TryGetValue(key, out var l)) listeners[key] = l = [];
            l.Add(listener);
        }
        public void UnregisterListener(Action listener) { foreach (var l in listeners.Values) l.Remove(listener); }
    }

    public class JsonObject
    {
        private readonly JToken token;
        public JsonObject(JToken token) { this.token = token; }
        public JToken Token => token;
        public JsonObject this[string key] => new(token is JObject o ? o[key] : null);
        public bool Exists => token != null && token.Type != JTokenType.Null;
        public bool KeyExists(string key) => token is JObject o && o.ContainsKey(key);
        public string AsString(string defaultValue = null) => token == null || token.Type == JTokenType.Null ? defaultValue : token.Type is JTokenType.Object or JTokenType.Array ? token.ToString(Formatting.None) : token.ToString();
        public int AsInt(int defaultValue = 0) => token != null && token.Type is JTokenType.Integer or JTokenType.Float ? token.Value<int>() : int.TryParse(token?.ToString(), out var v) ? v : defaultValue;
        public long AsLong(long defaultValue = 0) => token != null && token.Type is JTokenType.Integer or JTokenType.Float ? token.Value<long>() : defaultValue;
        public float AsFloat(float defaultValue = 0) => token != null && token.Type is JTokenType.Integer or JTokenType.Float ? token.Value<float>() : float.TryParse(token?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public double AsDouble(double defaultValue = 0) => token != null && token.Type is JTokenType.Integer or JTokenType.Float ? token.Value<double>() : defaultValue;
        public bool AsBool(bool defaultValue = false) => token != null && token.Type == JTokenType.Boolean ? token.Value<bool>() : bool.TryParse(token?.ToString(), out var v) ? v : defaultValue;
        public T AsObject<T>(T defaultValue = default) => Exists ? token.ToObject<T>() : defaultValue;
        /// <summary>
        /// The domain is ignored here. The game uses it to fill in the domain of asset locations
        /// read from the JSON.
        /// </summary>
        public T AsObject<T>(T defaultValue, string domain) => AsObject(defaultValue);
        public JsonObject[] AsArray() => token is JArray a ? a.Select(t => new JsonObject(t)).ToArray() : null;
        public T[] AsArray<T>(T[] defaultValue = null) => token is JArray a ? a.Select(t => t.ToObject<T>()).ToArray() : defaultValue;
        public string[] AsStringArray(string[] defaultValue = null) => token is JArray a ? a.Select(t => t.ToString()).ToArray() : defaultValue;
        public bool IsArray() => token is JArray;
        public ITreeAttribute ToAttribute() => ToTree(token as JObject);
        private static TreeAttribute ToTree(JObject o)
        {
            var t = new TreeAttribute();
            if (o == null) return t;
            foreach (var p in o.Properties())
            {
                switch (p.Value.Type)
                {
                    case JTokenType.Object: t[p.Name] = ToTree((JObject)p.Value); break;
                    case JTokenType.Integer: t.SetInt(p.Name, p.Value.Value<int>()); break;
                    case JTokenType.Float: t.SetFloat(p.Name, p.Value.Value<float>()); break;
                    case JTokenType.Boolean: t.SetBool(p.Name, p.Value.Value<bool>()); break;
                    // Every array becomes a string array of element texts here, whatever its
                    // elements. The game picks an array attribute type from the element type.
                    case JTokenType.Array: t.SetStringArray(p.Name, p.Value.Select(x => x.ToString()).ToArray()); break;
                    default: t.SetString(p.Name, p.Value.ToString()); break;
                }
            }
            return t;
        }
        public override string ToString() => token?.ToString();
    }

    /// <summary>
    /// This is a plain Dictionary here, so it promises no key order. The game's version keeps keys
    /// in insertion order.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : Dictionary<TKey, TValue> { }
}
