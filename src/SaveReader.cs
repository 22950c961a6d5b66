/*
 * Reads the game's Ren'Py persistent data and counts unlocked gallery images and scenes.
 * ReadMergedState looks in the user save directory and in game/saves under the game root. In each
 * it picks one zlib-compressed file, checks its checksum, and turns its pickle protocol 2 contents
 * into a Node tree without running any code. The snapshots are merged oldest first into a
 * MergedState. Each field takes the value with the newer change time, and the seen and chosen
 * fields are combined key by key. Every file is checked again after merging, so a file written
 * during the read fails the whole call. ReadCounts then tests the fixed Gallery and Scenes tables
 * against the merged booleans.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace TheGreyDreamTrainer
{
    /// <summary>
    /// All members are static and no parsed data is kept between calls, so every ReadCounts or
    /// ReadMergedState call reads and parses the files again.
    /// </summary>
    internal static class SaveReader
    {
        /// <summary>
        /// Folder name under the Ren'Py save root; ResolveUserSaveDirectory also appends it to
        /// RENPY_PATH_TO_SAVES when that path does not already end with it.
        /// </summary>
        internal const string SaveDirectoryName = "greydream-1667590594";
        /// <summary>
        /// Placeholder field name for DLC gallery slots. It is never looked up in the save state;
        /// IsAnyTrue treats it as true exactly when the DLC flag file exists.
        /// </summary>
        private const string DlcField = "__the_grey_dream_dlc_flag__";

        /// <summary>
        /// One gallery slot: it is unlocked when any of its Fields is true in the merged state, and
        /// it adds ImageCount to both the done and the total figures.
        /// </summary>
        internal sealed class GalleryEntry
        {
            internal readonly string[] Fields;
            internal readonly int ImageCount;

            internal GalleryEntry(int imageCount, params string[] fields)
            {
                ImageCount = imageCount;
                // A null params array becomes empty, so such an entry can never unlock but still
                // adds ImageCount to the total.
                Fields = fields ?? new string[0];
            }
        }

        /// <summary>
        /// One scene slot, counted as one when any of its fields is true; scenes have no DLC
        /// handling.
        /// </summary>
        internal sealed class SceneEntry
        {
            internal readonly string[] Fields;

            internal SceneEntry(params string[] fields)
            {
                Fields = fields ?? new string[0];
            }
        }

        /// <summary>
        /// Holds the persistent fields of several snapshots, each with a node and a change time;
        /// Merge decides per field which snapshot wins. The accessors unwrap wrapper nodes before
        /// converting, so a value held inside a single-entry object or a one-item tuple still reads
        /// as the plain value.
        /// </summary>
        internal sealed class MergedState
        {
            internal IEnumerable<string> FieldNames
            {
                // Returns the dictionary's live key view rather than a copy, so fields added by a
                // later Merge also show up in it.
                get { return _fields.Keys; }
            }

            internal bool TryGetBoolean(string name, out bool value)
            {
                Node node;
                if (!_fields.TryGetValue(name, out node))
                {
                    value = false;
                    return false;
                }
                // A missing field gives false with value false. A present field of another type
                // also returns false. Integers 0 and 1 count as booleans, so a field holding int 1
                // reads as true while int 2 fails.
                return TryAsBoolean(Unwrap(node), out value);
            }

            internal bool GetBooleanOrFalse(string name)
            {
                bool value;
                // Folds "missing", "not a boolean" and false into one false, which is all the
                // unlock counters need.
                return TryGetBoolean(name, out value) && value;
            }

            internal bool ContainsSeenLabel(string label)
            {
                Node seen;
                if (!_fields.TryGetValue("_seen_ever", out seen))
                {
                    return false;
                }

                // _seen_ever may resolve to a dictionary or a set. The label is matched as Unicode
                // text, so a byte-string key with the same characters does not match: NodeKey
                // keeps the two kinds apart.
                return ContainsKey(Unwrap(seen), TextNode.FromText(label));
            }

            internal bool ContainsSeenImage(params string[] components)
            {
                Node seen;
                if (!_fields.TryGetValue("_seen_images", out seen))
                {
                    return false;
                }

                TupleNode key = new TupleNode();
                if (components != null)
                {
                    for (int i = 0; i < components.Length; i++)
                    {
                        // Null components become empty text so the tuple keeps its length. A key
                        // built from "a" and "b" has the NodeKey QT1:a;T1:b and matches only a
                        // stored tuple with the same items in the same order.
                        key.Items.Add(TextNode.FromText(components[i] ?? string.Empty));
                    }
                }

                return ContainsKey(Unwrap(seen), key);
            }

            internal bool TryGetInt64(string name, out long value)
            {
                Node node;
                if (!_fields.TryGetValue(name, out node))
                {
                    value = 0L;
                    return false;
                }
                // Only IntNode values convert. Booleans and floats are rejected, unlike
                // TryGetBoolean, which accepts the integers 0 and 1.
                return TryAsInt64(Unwrap(node), out value);
            }

            internal bool TryGetString(string name, out string value)
            {
                Node node;
                if (!_fields.TryGetValue(name, out node))
                {
                    value = null;
                    return false;
                }
                // Both Unicode and byte strings succeed; a byte string comes back as its Latin-1
                // character view.
                return TryAsString(Unwrap(node), out value);
            }

            internal bool TryGetStringSet(string name, out HashSet<string> values)
            {
                // The set is created before the lookup, so callers always get a non-null set. On
                // false it may be empty, or it may hold the strings read before the first
                // non-string element.
                values = new HashSet<string>(StringComparer.Ordinal);
                Node node;
                if (!_fields.TryGetValue(name, out node))
                {
                    return false;
                }
                return TryReadStringSet(Unwrap(node), values);
            }

            internal IEnumerable<KeyValuePair<string, bool>> GetBooleanFields()
            {
                // Runs lazily and reads _fields again on every enumeration. Fields that are
                // neither booleans nor the integers 0 or 1 are skipped, not reported.
                foreach (KeyValuePair<string, Node> entry in _fields)
                {
                    bool value;
                    if (TryAsBoolean(Unwrap(entry.Value), out value))
                    {
                        yield return new KeyValuePair<string, bool>(entry.Key, value);
                    }
                }
            }

            /// <summary>
            /// Applies one snapshot on top of the current state. Snapshots must come oldest first,
            /// because equal change times keep the value already present. For union fields the
            /// current dictionary is updated in place, so the node tree of the snapshot it came
            /// from changes as well; when the field was absent, a fresh empty dictionary is used.
            /// </summary>
            internal void Merge(PersistentSnapshot incoming, DateTime nowUtc)
            {
                // Future timestamps are clamped to this instant: with now at 1000, a stored change
                // time of 5000 counts as 1000.
                double now = ToUnixSeconds(nowUtc);
                Dictionary<string, Node> incomingFields = incoming.Fields;
                // Union of both key sets, so fields present only in the current state are visited
                // too. They are left alone unless they are union fields with incoming data.
                HashSet<string> names = new HashSet<string>(_fields.Keys, StringComparer.Ordinal);
                foreach (string name in incomingFields.Keys)
                {
                    names.Add(name);
                }

                foreach (string name in names)
                {
                    Node currentNode;
                    bool hasCurrent = _fields.TryGetValue(name, out currentNode);
                    bool hasIncoming = incomingFields.TryGetValue(name, out Node incomingNode);
                    // Fields listed in UnionFields are combined key by key instead of replaced, so
                    // an entry present in any snapshot stays present. If the incoming snapshot
                    // lacks the field, the current value is kept as it is.
                    if (IsUnionField(name))
                    {
                        if (hasIncoming)
                        {
                            // A missing current value starts from an empty dictionary. A present
                            // value must resolve to a dictionary or to an object's state; anything
                            // else, a set included, raises InvalidDataException below.
                            DictionaryNode merged = ToDictionary(currentNode, name, !hasCurrent);
                            DictionaryNode incomingDictionary = ToDictionary(incomingNode, name, false);
                            if (merged == null || incomingDictionary == null)
                            {
                                throw new InvalidDataException("持久化字段格式无效: " + name);
                            }
                            // For keys present in both, the incoming values win; key order follows
                            // first insertion.
                            merged.MergeFrom(incomingDictionary);
                            _fields[name] = merged;
                            // The change time only moves forward: the larger of the stored time
                            // and the clamped incoming time is kept.
                            _changed[name] = Math.Max(GetChanged(name), ClampChanged(incoming.Changed, name, now));
                        }
                        continue;
                    }

                    if (!hasIncoming)
                    {
                        continue;
                    }
                    // Values that are equal by NodeKey leave both the node and its change time
                    // untouched.
                    if (hasCurrent && NodesEqual(currentNode, incomingNode))
                    {
                        continue;
                    }

                    double currentChanged = GetChanged(name);
                    double incomingChanged = ClampChanged(incoming.Changed, name, now);
                    // The comparison is strict. With current 100 and incoming 100 the current
                    // value stays; with incoming 150 it is replaced. A field with no recorded time
                    // counts as 0, so it wins only over a field that was absent before.
                    if (!hasCurrent || currentChanged < incomingChanged)
                    {
                        _fields[name] = incomingNode;
                        _changed[name] = incomingChanged;
                    }
                }

                // Second pass over the incoming _changed map. It raises stored times and never
                // lowers them, including times for fields that were not replaced above or that
                // have no value at all.
                DictionaryNode changedTimes = ToDictionary(incomingFields.ContainsKey("_changed") ? incomingFields["_changed"] : null, "_changed", true);
                if (changedTimes != null)
                {
                    foreach (KeyValuePair<Node, Node> entry in changedTimes.Entries)
                    {
                        string key;
                        double value;
                        if (TryAsString(entry.Key, out key) && TryAsDouble(Unwrap(entry.Value), out value))
                        {
                            // Example with now at 350: a stored 300 against an incoming 250 keeps
                            // 300, while an incoming 400 is clamped and stores 350.
                            if (!_changed.ContainsKey(key) || _changed[key] < Math.Min(value, now))
                            {
                                _changed[key] = Math.Min(value, now);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Fields never seen with a timestamp default to 0, the oldest possible time.
            /// </summary>
            private double GetChanged(string field)
            {
                double value;
                return _changed.TryGetValue(field, out value) ? value : 0.0;
            }

            /// <summary>
            /// Field nodes exactly as parsed; conversion to bool, long or string happens on read,
            /// not during Merge.
            /// </summary>
            private readonly Dictionary<string, Node> _fields = new Dictionary<string, Node>(StringComparer.Ordinal);
            /// <summary>
            /// Per-field change times in seconds since the Unix epoch, never above the "now" passed
            /// to Merge.
            /// </summary>
            private readonly Dictionary<string, double> _changed = new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>
        /// One parsed persistent file, together with the size and write time it had when read, so
        /// the caller can later check that the file did not change in the meantime.
        /// </summary>
        internal sealed class PersistentSnapshot
        {
            internal readonly string Path;
            /// <summary>
            /// Discovery position: 0 for the first file found, which is the user directory when it
            /// has one. It breaks ties when two files share a write time.
            /// </summary>
            internal readonly int Order;
            internal readonly DateTime LastWriteUtc;
            internal readonly long Length;
            internal readonly Dictionary<string, Node> Fields;
            internal readonly Dictionary<string, double> Changed;

            internal PersistentSnapshot(string path, int order, DateTime lastWriteUtc, long length, Dictionary<string, Node> fields, Dictionary<string, double> changed)
            {
                Path = path;
                Order = order;
                LastWriteUtc = lastWriteUtc;
                Length = length;
                Fields = fields;
                Changed = changed;
            }

            /// <summary>
            /// Compares the file's current size and write time with those captured at parse time. A
            /// missing file, any size difference or a different write time raises IOException.
            /// </summary>
            internal void VerifyUnchanged()
            {
                FileInfo current = new FileInfo(Path);
                if (!current.Exists || current.Length != Length || current.LastWriteTimeUtc != LastWriteUtc)
                {
                    throw new IOException("持久化文件在读取期间发生变化。");
                }
            }
        }

        /// <summary>
        /// Pickle None as one shared instance. NodeKey maps it and a null reference to the same
        /// key.
        /// </summary>
        private sealed class NullNode : Node
        {
            internal static readonly NullNode Instance = new NullNode();

            private NullNode()
            {
            }
        }

        private sealed class BoolNode : Node
        {
            internal readonly bool Value;

            internal BoolNode(bool value)
            {
                Value = value;
            }
        }

        private sealed class IntNode : Node
        {
            internal readonly long Value;

            internal IntNode(long value)
            {
                Value = value;
            }
        }

        private sealed class FloatNode : Node
        {
            internal readonly double Value;

            internal FloatNode(double value)
            {
                Value = value;
            }
        }

        /// <summary>
        /// Value holds Unicode text for UNICODE and BINUNICODE, or a Latin-1 view of raw bytes for
        /// STRING, BINSTRING and SHORT_BINSTRING. IsBytes keeps the two kinds apart in NodeKey, so
        /// equal characters of different kinds are different keys.
        /// </summary>
        private sealed class TextNode : Node
        {
            internal readonly string Value;
            internal readonly bool IsBytes;

            private TextNode(string value, bool isBytes)
            {
                Value = value;
                IsBytes = isBytes;
            }

            internal static TextNode FromText(string value)
            {
                // Null becomes empty text, so Value is never null and NodeKey can read its Length.
                return new TextNode(value ?? string.Empty, false);
            }

            internal static TextNode FromBytes(string value)
            {
                return new TextNode(value ?? string.Empty, true);
            }
        }

        private sealed class ListNode : Node
        {
            internal readonly List<Node> Items = new List<Node>();
        }

        /// <summary>
        /// Tuples and lists hold the same data but stay distinct types. NodeKey prefixes them
        /// differently, and Unwrap collapses one-item tuples but never lists.
        /// </summary>
        private sealed class TupleNode : Node
        {
            internal readonly List<Node> Items = new List<Node>();
        }

        /// <summary>
        /// A set with duplicates removed by NodeKey. Items keeps the first occurrence of each
        /// value, in insertion order.
        /// </summary>
        private sealed class SetNode : Node
        {
            internal readonly List<Node> Items = new List<Node>();
            private readonly HashSet<string> _keys = new HashSet<string>(StringComparer.Ordinal);

            internal void Add(Node value)
            {
                string key = NodeKey(value);
                // HashSet.Add returns false for a key already present, so a duplicate is dropped
                // and the earlier node kept.
                if (_keys.Add(key))
                {
                    Items.Add(value);
                }
            }

            internal bool Contains(Node value)
            {
                return _keys.Contains(NodeKey(value));
            }
        }

        /// <summary>
        /// A dictionary keyed by node value: Entries keeps insertion order, and _indices maps each
        /// key's NodeKey to its slot in Entries.
        /// </summary>
        private sealed class DictionaryNode : Node
        {
            internal readonly List<KeyValuePair<Node, Node>> Entries = new List<KeyValuePair<Node, Node>>();
            private readonly Dictionary<string, int> _indices = new Dictionary<string, int>(StringComparer.Ordinal);

            internal void Set(Node key, Node value)
            {
                string keyString = NodeKey(key);
                int index;
                // For an existing key, the key node and the value are both replaced in the same
                // slot, so the order stays that of first insertion.
                if (_indices.TryGetValue(keyString, out index))
                {
                    Entries[index] = new KeyValuePair<Node, Node>(key, value);
                    return;
                }

                _indices.Add(keyString, Entries.Count);
                Entries.Add(new KeyValuePair<Node, Node>(key, value));
            }

            internal bool Contains(Node key)
            {
                return _indices.ContainsKey(NodeKey(key));
            }

            /// <summary>
            /// Applies other's entries in order through Set, so other's values win for shared keys.
            /// </summary>
            internal void MergeFrom(DictionaryNode other)
            {
                for (int i = 0; i < other.Entries.Count; i++)
                {
                    Set(other.Entries[i].Key, other.Entries[i].Value);
                }
            }
        }

        /// <summary>
        /// A class or function reference from GLOBAL, INST, OBJ or NEWOBJ. Nothing is imported or
        /// resolved; the two names are only stored.
        /// </summary>
        private sealed class GlobalNode : Node
        {
            internal readonly string Module;
            internal readonly string Name;

            internal GlobalNode(string module, string name)
            {
                Module = module;
                Name = name;
            }

            /// <summary>
            /// NodeKey uses this module.name form when keying ObjectNode classes.
            /// </summary>
            public override string ToString()
            {
                return Module + "." + Name;
            }
        }

        /// <summary>
        /// An instance whose class is only named. State collects the dictionary given by BUILD, or
        /// the items written by SETITEM and SETITEMS when the class is a RevertableDict.
        /// </summary>
        private sealed class ObjectNode : Node
        {
            internal readonly GlobalNode Class;
            internal readonly Node Arguments;
            internal DictionaryNode State;

            internal ObjectNode(GlobalNode @class, Node arguments)
            {
                Class = @class;
                Arguments = arguments;
            }
        }

        /// <summary>
        /// Record of a REDUCE call that is never executed. Result is set only for set and frozenset
        /// calls or when a later BUILD turns the call into an object, and Unwrap follows Result
        /// when it is present.
        /// </summary>
        private sealed class ReducedNode : Node
        {
            internal readonly Node Callable;
            internal readonly Node Arguments;
            internal Node Result;

            internal ReducedNode(Node callable, Node arguments)
            {
                Callable = callable;
                Arguments = arguments;
            }
        }

        /// <summary>
        /// Base for parse-tree values. It carries no data; the static helpers switch on the
        /// concrete subtype.
        /// </summary>
        internal abstract class Node
        {
            protected Node()
            {
            }
        }

        /// <summary>
        /// A stack machine that reads a fixed list of pickle opcodes into Node values. Classes and
        /// calls are recorded as data, never executed. Each reader is used once: Parse starts at
        /// position 2 and leaves the stack and memo filled.
        /// </summary>
        private sealed class PickleReader
        {
            private readonly byte[] _data;
            private int _position;
            /// <summary>
            /// A list rather than a Stack, so CollectMark can slice off everything above a mark in
            /// one range operation.
            /// </summary>
            private readonly List<Node> _stack = new List<Node>();
            /// <summary>
            /// Each mark is the stack height at the moment MARK was read.
            /// </summary>
            private readonly Stack<int> _marks = new Stack<int>();
            /// <summary>
            /// Memo entries are references, so GET pushes the same node object, and later APPENDS
            /// or SETITEMS on it are seen through every reference.
            /// </summary>
            private readonly Dictionary<long, Node> _memo = new Dictionary<long, Node>();

            internal PickleReader(byte[] data)
            {
                _data = data ?? new byte[0];
            }

            internal Node Parse()
            {
                // The stream must start with the PROTO opcode 0x80 followed by version 2. Fewer
                // than three bytes cannot hold that header plus a STOP.
                if (_data.Length < 3 || _data[0] != 0x80 || _data[1] != 2)
                {
                    throw new InvalidDataException("仅支持 Python pickle 协议 2。");
                }
                _position = 2;

                while (_position < _data.Length)
                {
                    byte opcode = ReadByte();
                    switch (opcode)
                    {
                        case 0x2E: // STOP
                            // STOP must leave exactly one value, no open mark and no bytes after
                            // it; a stream with one extra byte after STOP is rejected.
                            if (_marks.Count != 0 || _stack.Count != 1 || _position != _data.Length)
                            {
                                throw Error("STOP 前后的 pickle 栈无效");
                            }
                            return _stack[0];

                        case 0x28: // MARK
                            _marks.Push(_stack.Count);
                            break;
                        case 0x30: // POP
                            Pop();
                            break;
                        case 0x31: // POP_MARK
                            PopMark();
                            break;
                        case 0x32: // DUP
                            // DUP pushes the same reference again, not a copy.
                            _stack.Add(Peek());
                            break;
                        case 0x4E: // NONE
                            _stack.Add(NullNode.Instance);
                            break;
                        case 0x38:
                            _stack.Add(new BoolNode(false));
                            break;
                        case 0x49: // INT
                            // Protocol 0 INT writes booleans as 01 and 00, hence allowBoolean.
                            PushInt(ReadLineAscii(), true);
                            break;
                        case 0x4A: // BININT
                            _stack.Add(new IntNode(ReadInt32()));
                            break;
                        case 0x4B: // BININT1
                            _stack.Add(new IntNode(ReadByte()));
                            break;
                        case 0x4D: // BININT2
                            _stack.Add(new IntNode(ReadUInt16()));
                            break;
                        case 0x4C: // LONG
                            PushLong(ReadLineAscii());
                            break;
                        case 0x46: // FLOAT
                            PushFloat(ReadLineAscii());
                            break;
                        case 0x47: // BINFLOAT
                            PushBinaryFloat();
                            break;
                        case 0x53: // STRING, with Python escapes
                            _stack.Add(ParseQuoted(ReadLineBytes()));
                            break;
                        case 0x56: // UNICODE
                            _stack.Add(TextNode.FromText(ReadLineBytesAsUtf8()));
                            break;
                        case 0x54: // BINSTRING, byte-preserving Latin-1 view
                            // Latin-1 (code page 28591) maps each byte to exactly one character,
                            // so the byte values can be read back from the string.
                            _stack.Add(TextNode.FromBytes(ReadStringBytes()));
                            break;
                        case 0x55: // SHORT_BINSTRING
                            _stack.Add(TextNode.FromBytes(ReadShortStringBytes()));
                            break;
                        case 0x58: // BINUNICODE
                            _stack.Add(TextNode.FromText(ReadStringUtf8()));
                            break;
                        case 0x29: // EMPTY_TUPLE
                            _stack.Add(new TupleNode());
                            break;
                        case 0x5D: // EMPTY_LIST
                            _stack.Add(new ListNode());
                            break;
                        case 0x7D: // EMPTY_DICT
                            _stack.Add(new DictionaryNode());
                            break;
                        case 0x63: // GLOBAL
                            // C# evaluates arguments left to right, so the module line is read
                            // before the name line, matching the order in the stream.
                            _stack.Add(new GlobalNode(ReadLineAscii(), ReadLineAscii()));
                            break;
                        case 0x71: // BINPUT
                            Put(ReadByte());
                            break;
                        case 0x72: // LONG_BINPUT
                            Put(ReadUInt32());
                            break;
                        case 0x70: // PUT
                            // Text-form memo indices must be non-negative decimal numbers.
                            Put(ParseMemoIndex(ReadLineAscii()));
                            break;
                        case 0x67: // GET
                            _stack.Add(Get(ParseMemoIndex(ReadLineAscii())));
                            break;
                        case 0x68: // BINGET
                            _stack.Add(Get(ReadByte()));
                            break;
                        case 0x6A: // LONG_BINGET
                            _stack.Add(Get(ReadUInt32()));
                            break;
                        case 0x61: // APPEND
                            Append();
                            break;
                        case 0x65: // APPENDS
                            AppendMark();
                            break;
                        case 0x73: // SETITEM
                            SetItem();
                            break;
                        case 0x75: // SETITEMS
                            SetItemsMark();
                            break;
                        case 0x64: // DICT
                            MakeDictionary();
                            break;
                        case 0x6C: // LIST
                            MakeList();
                            break;
                        case 0x74: // TUPLE
                            MakeTuple();
                            break;
                        case 0x85: // TUPLE1
                            MakeTupleN(1);
                            break;
                        case 0x86: // TUPLE2
                            MakeTupleN(2);
                            break;
                        case 0x87: // TUPLE3
                            MakeTupleN(3);
                            break;
                        case 0x81: // NEWOBJ
                            NewObject(false);
                            break;
                        case 0x92: // NEWOBJ_EX
                            NewObject(true);
                            break;
                        case 0x52: // REDUCE
                            Reduce();
                            break;
                        case 0x62: // BUILD
                            Build();
                            break;
                        case 0x88: // NEWTRUE
                            _stack.Add(new BoolNode(true));
                            break;
                        case 0x89: // NEWFALSE
                            _stack.Add(new BoolNode(false));
                            break;
                        case 0x8A: // LONG1
                            PushLongBytes();
                            break;
                        case 0x8F: // EMPTY_SET
                            _stack.Add(new SetNode());
                            break;
                        case 0x90: // ADDITEMS
                            AddItemsMark();
                            break;
                        case 0x91: // FROZENSET
                            MakeFrozenSet();
                            break;
                        case 0x6F: // OBJ
                            MakeObject();
                            break;
                        case 0x69: // INST
                            MakeInstance();
                            break;
                        case 0x82: // EXT1
                            // Extension-registry and persistent-ID opcodes raise
                            // InvalidDataException, as does any opcode this switch does not list.
                            throw Error("EXT1 不受支持");
                        case 0x83: // EXT2
                            throw Error("EXT2 不受支持");
                        case 0x84: // EXT4
                            throw Error("EXT4 不受支持");
                        case 0x50: // PERSID
                            throw Error("PERSID 不受支持");
                        case 0x51: // BINPERSID
                            throw Error("BINPERSID 不受支持");
                        default:
                            throw Error("未知或不安全的 pickle opcode: 0x" + opcode.ToString("X2"));
                    }

                    // Checked after every opcode, so an opcode that leaves more than 65536 values
                    // on the stack fails immediately.
                    if (_stack.Count > 65536)
                    {
                        throw Error("pickle 栈过大");
                    }
                }

                // Running out of bytes before STOP is an error, so truncated data never yields a
                // partial tree.
                throw Error("pickle 缺少 STOP");
            }

            /// <summary>
            /// NEWOBJ pops the arguments and then the class. NEWOBJ_EX has an extra keyword
            /// dictionary on top, which is popped and discarded first. The class must be a GLOBAL
            /// reference, or the read fails.
            /// </summary>
            private void NewObject(bool withKeywords)
            {
                if (withKeywords)
                {
                    Pop();
                }

                Node args = Pop();
                GlobalNode cls = Pop() as GlobalNode;
                if (cls == null)
                {
                    throw Error("NEWOBJ 的类不是 GLOBAL");
                }
                _stack.Add(new ObjectNode(cls, args));
            }

            /// <summary>
            /// Records callable(args) without calling anything. Only __builtin__.set and
            /// __builtin__.frozenset get a Result, both as a SetNode. SequenceItems unwraps the
            /// argument first, so args of the form ([x, y],), a one-item tuple around a list, give
            /// a set of x and y.
            /// </summary>
            private void Reduce()
            {
                Node args = Pop();
                Node callable = Pop();
                ReducedNode reduced = new ReducedNode(callable, args);

                GlobalNode global = callable as GlobalNode;
                IList<Node> items = SequenceItems(args);
                if (global != null && items != null && string.Equals(global.Module, "__builtin__", StringComparison.Ordinal) && string.Equals(global.Name, "set", StringComparison.Ordinal))
                {
                    SetNode set = new SetNode();
                    for (int i = 0; i < items.Count; i++)
                    {
                        set.Add(items[i]);
                    }
                    reduced.Result = set;
                }
                else if (global != null && items != null && string.Equals(global.Module, "__builtin__", StringComparison.Ordinal) && string.Equals(global.Name, "frozenset", StringComparison.Ordinal))
                {
                    SetNode set = new SetNode();
                    for (int i = 0; i < items.Count; i++)
                    {
                        set.Add(items[i]);
                    }
                    reduced.Result = set;
                }
                _stack.Add(reduced);
            }

            /// <summary>
            /// Attaches BUILD state to the target. A REDUCE of a global is turned into an
            /// ObjectNode stored as its Result, while the ReducedNode itself is pushed back, so
            /// memo references to it still resolve through Unwrap. A second BUILD on the same
            /// object merges into the state from the first.
            /// </summary>
            private void Build()
            {
                Node state = Pop();
                Node target = Pop();

                ObjectNode obj = Unwrap(target) as ObjectNode;
                ReducedNode reduced = target as ReducedNode;
                if (obj == null && reduced != null && reduced.Callable is GlobalNode)
                {
                    obj = new ObjectNode((GlobalNode)reduced.Callable, reduced.Arguments);
                    reduced.Result = obj;
                }
                if (obj == null)
                {
                    throw Error("BUILD 的目标不是对象");
                }

                DictionaryNode dictionary = ExtractStateDictionary(state);
                if (dictionary == null)
                {
                    throw Error("BUILD 的状态不是字典");
                }
                if (obj.State == null)
                {
                    obj.State = new DictionaryNode();
                }
                obj.State.MergeFrom(dictionary);
                _stack.Add(target);
            }

            /// <summary>
            /// Accepts a plain dictionary or a (dictionary, slots) tuple and takes the dictionary
            /// part. A tuple whose first item is not a dictionary, such as (None, slots), gives
            /// null, and BUILD then raises.
            /// </summary>
            private static DictionaryNode ExtractStateDictionary(Node state)
            {
                state = Unwrap(state);
                DictionaryNode direct = state as DictionaryNode;
                if (direct != null)
                {
                    return direct;
                }
                TupleNode tuple = state as TupleNode;
                if (tuple != null && tuple.Items.Count >= 1)
                {
                    return Unwrap(tuple.Items[0]) as DictionaryNode;
                }
                return null;
            }

            /// <summary>
            /// OBJ: after the mark come the class and then its arguments, which are packed into a
            /// tuple like NEWOBJ's.
            /// </summary>
            private void MakeObject()
            {
                List<Node> items = CollectMark();
                if (items.Count == 0)
                {
                    throw Error("OBJ 缺少类");
                }
                GlobalNode cls = items[0] as GlobalNode;
                if (cls == null)
                {
                    throw Error("OBJ 的类不是 GLOBAL");
                }
                TupleNode args = new TupleNode();
                for (int i = 1; i < items.Count; i++)
                {
                    args.Items.Add(items[i]);
                }
                _stack.Add(new ObjectNode(cls, args));
            }

            /// <summary>
            /// INST takes module and class from two text lines and its arguments from the items
            /// above the mark.
            /// </summary>
            private void MakeInstance()
            {
                int start = _position;
                string module = ReadLineAscii();
                string name = ReadLineAscii();
                List<Node> args = CollectMark();
                GlobalNode cls = new GlobalNode(module, name);
                TupleNode argTuple = new TupleNode();
                for (int i = 0; i < args.Count; i++)
                {
                    argTuple.Items.Add(args[i]);
                }
                _stack.Add(new ObjectNode(cls, argTuple));
                if (_position <= start)
                {
                    throw Error("INST 无效");
                }
            }

            /// <summary>
            /// The list is pushed back after the item is added, so a following APPEND finds it on
            /// top again.
            /// </summary>
            private void Append()
            {
                Node value = Pop();
                ListNode list = Pop() as ListNode;
                if (list == null)
                {
                    throw Error("APPEND 目标不是列表");
                }
                list.Items.Add(value);
                _stack.Add(list);
            }

            /// <summary>
            /// The items above the mark are collected first; the list is then the value directly
            /// below where the mark was.
            /// </summary>
            private void AppendMark()
            {
                List<Node> items = CollectMark();
                if (_stack.Count == 0 || !(_stack[_stack.Count - 1] is ListNode))
                {
                    throw Error("APPENDS 目标不是列表");
                }
                ListNode list = (ListNode)Pop();
                list.Items.AddRange(items);
                _stack.Add(list);
            }

            /// <summary>
            /// Stack order is target, key, value, with value on top. Besides plain dictionaries, a
            /// renpy.python.RevertableDict object takes the item into its State. The object, not
            /// its inner dictionary, is pushed back so that memo references and the following
            /// opcodes see the same node.
            /// </summary>
            private void SetItem()
            {
                Node value = Pop();
                Node key = Pop();
                Node target = Pop();

                DictionaryNode dictionary = target as DictionaryNode;
                ObjectNode objectNode = target as ObjectNode;
                if (dictionary == null && objectNode != null && IsMappingObject(objectNode))
                {
                    if (objectNode.State == null)
                    {
                        objectNode.State = new DictionaryNode();
                    }
                    dictionary = objectNode.State;
                }

                if (dictionary == null)
                {
                    throw Error("SETITEM 目标不是字典");
                }
                dictionary.Set(key, value);
                if (objectNode != null)
                {
                    _stack.Add(objectNode);
                }
                else
                {
                    _stack.Add(dictionary);
                }
            }

            private void SetItemsMark()
            {
                // An odd count would leave a key without a value. An empty stack after collecting
                // means there is no target.
                List<Node> items = CollectMark();
                if ((items.Count & 1) != 0 || _stack.Count == 0)
                {
                    throw Error("SETITEMS 格式无效");
                }

                Node target = Peek();
                DictionaryNode dictionary = target as DictionaryNode;
                ObjectNode objectTarget = target as ObjectNode;
                if (dictionary == null && objectTarget != null && IsMappingObject(objectTarget))
                {
                    if (objectTarget.State == null)
                    {
                        objectTarget.State = new DictionaryNode();
                    }
                    dictionary = objectTarget.State;
                }

                if (dictionary == null)
                {
                    throw Error("SETITEMS target is not a dictionary");
                }
                // For a plain dictionary, the Pop and the later push leave the same node on top.
                // An object target is never removed, so it stays in place.
                if (objectTarget == null)
                {
                    Pop();
                }
                for (int i = 0; i < items.Count; i += 2)
                {
                    dictionary.Set(items[i], items[i + 1]);
                }
                if (objectTarget == null)
                {
                    _stack.Add(dictionary);
                }
            }

            /// <summary>
            /// Only a RevertableDict from renpy.python accepts SETITEM or SETITEMS directly; other
            /// object classes raise.
            /// </summary>
            private static bool IsMappingObject(ObjectNode objectNode)
            {
                return objectNode != null
                    && objectNode.Class != null
                    && string.Equals(objectNode.Class.Module, "renpy.python", StringComparison.Ordinal)
                    && string.Equals(objectNode.Class.Name, "RevertableDict", StringComparison.Ordinal);
            }

            /// <summary>
            /// ADDITEMS adds to an existing set; SetNode.Add drops duplicates.
            /// </summary>
            private void AddItemsMark()
            {
                List<Node> items = CollectMark();
                if (_stack.Count == 0 || !(_stack[_stack.Count - 1] is SetNode))
                {
                    throw Error("ADDITEMS 目标不是集合");
                }
                SetNode set = (SetNode)Pop();
                for (int i = 0; i < items.Count; i++)
                {
                    set.Add(items[i]);
                }
                _stack.Add(set);
            }

            private void MakeDictionary()
            {
                List<Node> items = CollectMark();
                // Pairs must be complete: MARK a b DICT gives {a: b}, while MARK a b c DICT fails.
                if ((items.Count & 1) != 0)
                {
                    throw Error("DICT 项数无效");
                }
                DictionaryNode dictionary = new DictionaryNode();
                for (int i = 0; i < items.Count; i += 2)
                {
                    dictionary.Set(items[i], items[i + 1]);
                }
                _stack.Add(dictionary);
            }

            private void MakeList()
            {
                List<Node> items = CollectMark();
                ListNode list = new ListNode();
                list.Items.AddRange(items);
                _stack.Add(list);
            }

            private void MakeTuple()
            {
                List<Node> items = CollectMark();
                TupleNode tuple = new TupleNode();
                tuple.Items.AddRange(items);
                _stack.Add(tuple);
            }

            /// <summary>
            /// Pops count values. Inserting each one at the front restores push order, so a stack
            /// ending a, b becomes (a, b). The count check runs first so the error names the tuple
            /// opcode.
            /// </summary>
            private void MakeTupleN(int count)
            {
                if (_stack.Count < count)
                {
                    throw Error("TUPLE 栈下溢");
                }
                TupleNode tuple = new TupleNode();
                for (int i = 0; i < count; i++)
                {
                    tuple.Items.Insert(0, Pop());
                }
                _stack.Add(tuple);
            }

            /// <summary>
            /// FROZENSET builds the same SetNode as a mutable set; the difference is not kept.
            /// </summary>
            private void MakeFrozenSet()
            {
                List<Node> items = CollectMark();
                SetNode set = new SetNode();
                for (int i = 0; i < items.Count; i++)
                {
                    set.Add(items[i]);
                }
                _stack.Add(set);
            }

            /// <summary>
            /// Removes and returns everything pushed since the latest MARK, in push order, and
            /// consumes that mark. The range check catches a mark above the current height, which
            /// occurs when values below it were popped.
            /// </summary>
            private List<Node> CollectMark()
            {
                if (_marks.Count == 0)
                {
                    throw Error("MARK 缺失");
                }
                int mark = _marks.Pop();
                if (mark < 0 || mark > _stack.Count)
                {
                    throw Error("MARK 位置无效");
                }
                List<Node> items = _stack.GetRange(mark, _stack.Count - mark);
                _stack.RemoveRange(mark, _stack.Count - mark);
                return items;
            }

            /// <summary>
            /// POP_MARK discards everything back to the last mark, so the collected items are
            /// thrown away.
            /// </summary>
            private void PopMark()
            {
                CollectMark();
            }

            /// <summary>
            /// Examples: "01" gives True, "00" gives False, "1" gives integer 1, and a value beyond
            /// the long range raises.
            /// </summary>
            private void PushInt(string text, bool allowBoolean)
            {
                string trimmed = (text ?? string.Empty).Trim();
                if (allowBoolean && string.Equals(trimmed, "01", StringComparison.Ordinal))
                {
                    _stack.Add(new BoolNode(true));
                    return;
                }
                if (allowBoolean && string.Equals(trimmed, "00", StringComparison.Ordinal))
                {
                    _stack.Add(new BoolNode(false));
                    return;
                }
                long value;
                if (!long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    throw Error("INT 数值无效");
                }
                _stack.Add(new IntNode(value));
            }

            /// <summary>
            /// Protocol 0 LONG text may end in L, so "123L" gives 123. Values outside the long
            /// range are rejected rather than widened.
            /// </summary>
            private void PushLong(string text)
            {
                string trimmed = (text ?? string.Empty).Trim();
                if (trimmed.EndsWith("L", StringComparison.OrdinalIgnoreCase))
                {
                    trimmed = trimmed.Substring(0, trimmed.Length - 1);
                }
                long value;
                if (!long.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    throw Error("LONG 数值无效");
                }
                _stack.Add(new IntNode(value));
            }

            /// <summary>
            /// LONG1 is little-endian two's complement of up to 8 bytes. Example: count 2 with
            /// bytes 00 80 gives 0x8000; the top bit of the last byte is set, so the upper six
            /// bytes are filled with FF and the result is -32768. Count 0 gives zero.
            /// </summary>
            private void PushLongBytes()
            {
                int count = ReadByte();
                if (count > 8)
                {
                    throw Error("LONG1 数值过大");
                }
                byte[] bytes = ReadBytes(count);
                long value = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    value |= ((long)bytes[i]) << (8 * i);
                }
                if (count > 0 && (bytes[count - 1] & 0x80) != 0)
                {
                    for (int i = bytes.Length; i < 8; i++)
                    {
                        value |= ((long)0xFF) << (8 * i);
                    }
                }
                _stack.Add(new IntNode(value));
            }

            /// <summary>
            /// BINFLOAT is a big-endian IEEE-754 double, so bytes are shifted in most significant
            /// first; 3F F0 00 00 00 00 00 00 is 1.0.
            /// </summary>
            private void PushBinaryFloat()
            {
                byte[] bytes = ReadBytes(8);
                long bits = 0;
                for (int i = 0; i < bytes.Length; i++)
                {
                    bits = (bits << 8) | bytes[i];
                }
                _stack.Add(new FloatNode(BitConverter.Int64BitsToDouble(bits)));
            }

            /// <summary>
            /// The invariant culture makes a decimal point parse the same way on every machine
            /// locale.
            /// </summary>
            private void PushFloat(string text)
            {
                double value;
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    throw Error("FLOAT 数值无效");
                }
                _stack.Add(new FloatNode(value));
            }

            /// <summary>
            /// STRING lines must be wrapped in single quotes; double-quoted text fails the check.
            /// The content is unescaped and stored as a byte string.
            /// </summary>
            private Node ParseQuoted(byte[] bytes)
            {
                string text = Encoding.ASCII.GetString(bytes).Trim();
                if (text.Length < 2 || text[0] != '\'' || text[text.Length - 1] != '\'')
                {
                    throw Error("STRING 引号无效");
                }
                string inner = text.Substring(1, text.Length - 2);
                return TextNode.FromBytes(DecodePythonEscapes(Encoding.ASCII.GetBytes(inner)));
            }

            /// <summary>
            /// Handles \n, \r, \t, quote and backslash escapes, and octal escapes of up to three
            /// digits: "\101" gives 'A', since octal 101 is 65. Any other escaped character is kept
            /// without its backslash, and a lone backslash at the very end is copied as is.
            /// </summary>
            private static string DecodePythonEscapes(byte[] bytes)
            {
                StringBuilder output = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    byte value = bytes[i];
                    if (value != 0x5C || i + 1 >= bytes.Length)
                    {
                        output.Append((char)value);
                        continue;
                    }

                    byte escaped = bytes[++i];
                    if (escaped == 0x6E) output.Append('\n');
                    else if (escaped == 0x72) output.Append('\r');
                    else if (escaped == 0x74) output.Append('\t');
                    else if (escaped == 0x5C || escaped == 0x27 || escaped == 0x22) output.Append((char)escaped);
                    else if (escaped >= 0x30 && escaped <= 0x37)
                    {
                        int octal = escaped - 0x30;
                        for (int j = 0; j < 2 && i + 1 < bytes.Length && bytes[i + 1] >= 0x30 && bytes[i + 1] <= 0x37; j++)
                        {
                            // At most two digits follow the first, which makes three octal digits
                            // in all.
                            octal = (octal * 8) + (bytes[++i] - 0x30);
                        }
                        output.Append((char)octal);
                    }
                    else output.Append((char)escaped);
                }
                return output.ToString();
            }

            /// <summary>
            /// Underflow raises InvalidDataException with the stream position instead of a list
            /// index exception.
            /// </summary>
            private Node Pop()
            {
                if (_stack.Count == 0)
                {
                    throw Error("pickle 栈下溢");
                }
                int last = _stack.Count - 1;
                Node value = _stack[last];
                _stack.RemoveAt(last);
                return value;
            }

            private Node Peek()
            {
                if (_stack.Count == 0)
                {
                    throw Error("pickle 栈下溢");
                }
                return _stack[_stack.Count - 1];
            }

            /// <summary>
            /// PUT stores the top value without popping it; an index already in use is overwritten.
            /// </summary>
            private void Put(long index)
            {
                _memo[index] = Peek();
            }

            /// <summary>
            /// GET of an index that was never PUT is an error, not a None.
            /// </summary>
            private Node Get(long index)
            {
                Node node;
                if (!_memo.TryGetValue(index, out node))
                {
                    throw Error("pickle memo 缺失");
                }
                return node;
            }

            private long ParseMemoIndex(string value)
            {
                long index;
                if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0)
                {
                    throw Error("memo 索引无效");
                }
                return index;
            }

            /// <summary>
            /// Every read checks bounds first, so truncated input raises InvalidDataException with
            /// the position.
            /// </summary>
            private byte ReadByte()
            {
                if (_position >= _data.Length)
                {
                    throw Error("pickle 数据不完整");
                }
                return _data[_position++];
            }

            /// <summary>
            /// The count is compared with the remaining length by subtraction, so position plus
            /// count is never computed and cannot overflow.
            /// </summary>
            private byte[] ReadBytes(int count)
            {
                if (count < 0 || count > _data.Length - _position)
                {
                    throw Error("pickle 数据不完整");
                }
                byte[] output = new byte[count];
                Buffer.BlockCopy(_data, _position, output, 0, count);
                _position += count;
                return output;
            }

            private string ReadLineAscii()
            {
                return Encoding.ASCII.GetString(ReadLineBytes());
            }

            /// <summary>
            /// Returns the bytes up to but excluding the next LF and moves past it; a line with no
            /// LF before the end is an error. A CR before the LF stays in the result.
            /// </summary>
            private byte[] ReadLineBytes()
            {
                int start = _position;
                while (_position < _data.Length && _data[_position] != 0x0A)
                {
                    _position++;
                }
                if (_position >= _data.Length)
                {
                    throw Error("pickle 行不完整");
                }
                byte[] output = new byte[_position - start];
                Buffer.BlockCopy(_data, start, output, 0, output.Length);
                _position++;
                return output;
            }

            private string ReadLineBytesAsUtf8()
            {
                try
                {
                    // The strict decoder (throwOnInvalidBytes) makes malformed UTF-8 raise instead
                    // of producing replacement characters.
                    return new UTF8Encoding(false, true).GetString(ReadLineBytes());
                }
                catch (DecoderFallbackException)
                {
                    throw Error("UNICODE 编码无效");
                }
            }

            private string ReadStringUtf8()
            {
                // Length is a signed little-endian int; negative values or values past the end are
                // rejected before any bytes are read.
                int length = ReadInt32();
                if (length < 0 || length > _data.Length - _position)
                {
                    throw Error("BINUNICODE 长度无效");
                }
                byte[] bytes = ReadBytes(length);
                try
                {
                    return new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    throw Error("BINUNICODE 编码无效");
                }
            }

            private string ReadStringBytes()
            {
                int length = ReadInt32();
                if (length < 0 || length > _data.Length - _position)
                {
                    throw Error("BINSTRING 长度无效");
                }
                return Encoding.GetEncoding(28591).GetString(ReadBytes(length));
            }

            private string ReadShortStringBytes()
            {
                // Length is one unsigned byte, 0 to 255; ReadBytes enforces the bounds.
                int length = ReadByte();
                return Encoding.GetEncoding(28591).GetString(ReadBytes(length));
            }

            /// <summary>
            /// Little-endian: bytes 34 12 give 0x1234, which is 4660.
            /// </summary>
            private ushort ReadUInt16()
            {
                byte[] bytes = ReadBytes(2);
                return (ushort)(bytes[0] | (bytes[1] << 8));
            }

            private long ReadUInt32()
            {
                byte[] bytes = ReadBytes(4);
                return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
            }

            /// <summary>
            /// Little-endian and signed: FF FF FF FF gives -1, and 00 01 00 00 gives 256.
            /// </summary>
            private int ReadInt32()
            {
                byte[] bytes = ReadBytes(4);
                return bytes[0] | (bytes[1] << 8) | (bytes[2] << 16) | (bytes[3] << 24);
            }

            /// <summary>
            /// After unwrapping, returns the node's own item list, not a copy; dictionaries and
            /// every other type give null.
            /// </summary>
            private static IList<Node> SequenceItems(Node node)
            {
                node = Unwrap(node);
                ListNode list = node as ListNode;
                if (list != null)
                {
                    return list.Items;
                }
                TupleNode tuple = node as TupleNode;
                if (tuple != null)
                {
                    return tuple.Items;
                }
                SetNode set = node as SetNode;
                if (set != null)
                {
                    return set.Items;
                }
                return null;
            }

            /// <summary>
            /// Returns the exception rather than throwing it, so call sites write throw Error(...).
            /// The message ends with the position just past the last byte read.
            /// </summary>
            private InvalidDataException Error(string message)
            {
                return new InvalidDataException(message + " (位置 " + _position.ToString(CultureInfo.InvariantCulture) + ")");
            }
        }

        /// <summary>
        /// Fields that Merge combines key by key instead of taking the newer value; the match is
        /// ordinal and case-sensitive.
        /// </summary>
        private static readonly string[] UnionFields =
        {
            "_seen_ever", "_seen_images", "_seen_audio", "_chosen"
        };

        /// <summary>
        /// Gallery slots: 59 base entries and 35 DLC entries, 94 in all. Repeated field names are
        /// separate slots, so one true field can fill two or three slots; fireplacefun being true
        /// adds 3 to galleryDone.
        /// </summary>
        private static readonly GalleryEntry[] Gallery =
        {
            new GalleryEntry(1, "meethelen1"),
            new GalleryEntry(1, "ep2endhelen"),
            new GalleryEntry(1, "meethelenmorning1"),
            new GalleryEntry(1, "helenfinish1"),
            new GalleryEntry(1, "helenshower12"),
            new GalleryEntry(1, "helenshower12"),
            new GalleryEntry(1, "helenevening"),
            new GalleryEntry(1, "helenevening"),
            new GalleryEntry(1, "meethaley1"),
            new GalleryEntry(1, "haleyapologize1"),
            new GalleryEntry(1, "haleycar1"),
            new GalleryEntry(1, "haleyhelp1"),
            new GalleryEntry(1, "haleyfinish1"),
            new GalleryEntry(1, "haleyhang"),
            new GalleryEntry(1, "haleyhang"),
            new GalleryEntry(1, "nighthaley1"),
            new GalleryEntry(1, "nighthaley1"),
            new GalleryEntry(1, "haleyevening"),
            new GalleryEntry(1, "haleyevening"),
            new GalleryEntry(1, "haleyevening"),
            new GalleryEntry(1, "lilymeet1"),
            new GalleryEntry(1, "lilyout1"),
            new GalleryEntry(1, "lilych1"),
            new GalleryEntry(1, "devil1"),
            new GalleryEntry(1, "kellyphone1"),
            new GalleryEntry(1, "wrizz1"),
            new GalleryEntry(1, "noodle1"),
            new GalleryEntry(1, "cinema1"),
            new GalleryEntry(1, "kellych1"),
            new GalleryEntry(1, "likekelly"),
            new GalleryEntry(1, "likekelly"),
            new GalleryEntry(1, "fireplacefun"),
            new GalleryEntry(1, "fireplacefun"),
            new GalleryEntry(1, "fireplacefun"),
            new GalleryEntry(1, "marthameet1"),
            new GalleryEntry(1, "dog1"),
            new GalleryEntry(1, "marthaevent1"),
            new GalleryEntry(1, "bethmeet1"),
            new GalleryEntry(1, "yoink1"),
            new GalleryEntry(1, "what1"),
            new GalleryEntry(1, "honor_among_thieves1"),
            new GalleryEntry(1, "ep6end"),
            new GalleryEntry(1, "ep6end"),
            new GalleryEntry(1, "offthehook"),
            new GalleryEntry(1, "offthehook"),
            new GalleryEntry(1, "offthehook"),
            new GalleryEntry(1, "meetcrissi1"),
            new GalleryEntry(1, "meetcrissi1"),
            new GalleryEntry(1, "watchcrissi1"),
            new GalleryEntry(1, "annameet1"),
            new GalleryEntry(1, "annabed1"),
            new GalleryEntry(1, "annatime1"),
            new GalleryEntry(1, "annashower1"),
            new GalleryEntry(1, "annamilkshake1"),
            new GalleryEntry(1, "annaevent1"),
            new GalleryEntry(1, "annadrunk"),
            new GalleryEntry(1, "annadrunk"),
            new GalleryEntry(1, "annasex"),
            new GalleryEntry(1, "annasex"),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
            new GalleryEntry(1, DlcField),
        };

        /// <summary>
        /// Scene slots. unlockedOutro appears twice, so that one field counts for two scenes.
        /// </summary>
        private static readonly SceneEntry[] Scenes =
        {
            new SceneEntry("unlockedOutro"),
            new SceneEntry("ep2ar"),
            new SceneEntry("ep2ba"),
            new SceneEntry("ep2bs"),
            new SceneEntry("ep2ga"),
            new SceneEntry("ep2gs"),
            new SceneEntry("ep3o"),
            new SceneEntry("ep3a"),
            new SceneEntry("ep3p"),
            new SceneEntry("ep35h"),
            new SceneEntry("ep4a"),
            new SceneEntry("nct"),
            new SceneEntry("klbedr"),
            new SceneEntry("mflx"),
            new SceneEntry("tnshsc"),
            new SceneEntry("annasex"),
            new SceneEntry("jennysex"),
            new SceneEntry("helenep6sexc"),
            new SceneEntry("helenep71"),
            new SceneEntry("haleyep71"),
            new SceneEntry("bethep7"),
            new SceneEntry("helenep72"),
            new SceneEntry("haleyep72"),
            new SceneEntry("kellyep7"),
            new SceneEntry("unlockedOutro"),
            new SceneEntry("ep2cnm"),
            new SceneEntry("ep3end"),
            new SceneEntry("ep35end"),
            new SceneEntry("ep4end"),
            new SceneEntry("ep5midcn"),
            new SceneEntry("ep5endcn"),
            new SceneEntry("ep6end"),
            new SceneEntry("ep7cinematic"),
            new SceneEntry("sdso"),
        };

        /// <summary>
        /// A linear ordinal scan of the four UnionFields names.
        /// </summary>
        private static bool IsUnionField(string field)
        {
            for (int i = 0; i < UnionFields.Length; i++)
            {
                if (string.Equals(field, UnionFields[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A missing time gives 0.0, and a future time is capped at now: with now 1000, a stored
        /// 1200 gives 1000.
        /// </summary>
        private static double ClampChanged(Dictionary<string, double> changed, string field, double now)
        {
            double value;
            return changed.TryGetValue(field, out value) ? Math.Min(now, value) : 0.0;
        }

        /// <summary>
        /// Local and unspecified kinds go through ToUniversalTime first; 1970-01-01 00:01:00 UTC
        /// gives 60.
        /// </summary>
        private static double ToUnixSeconds(DateTime value)
        {
            return (value.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Scene check: true as soon as one field is a true boolean or integer 1; a null array
        /// counts as not unlocked.
        /// </summary>
        private static bool IsAnyTrue(MergedState state, string[] fields)
        {
            if (fields == null)
            {
                return false;
            }

            for (int i = 0; i < fields.Length; i++)
            {
                if (state.GetBooleanOrFalse(fields[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gallery check: the DLC placeholder counts as true when hasDlc is set and is skipped
        /// otherwise. It is never read from the state.
        /// </summary>
        private static bool IsAnyTrue(MergedState state, string[] fields, bool hasDlc)
        {
            if (fields == null)
            {
                return false;
            }

            for (int i = 0; i < fields.Length; i++)
            {
                if (string.Equals(fields[i], DlcField, StringComparison.Ordinal))
                {
                    if (hasDlc)
                    {
                        return true;
                    }
                    continue;
                }
                if (state.GetBooleanOrFalse(fields[i]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An entry counts as DLC when any of its fields is the placeholder.
        /// </summary>
        private static bool IsDlcEntry(GalleryEntry entry)
        {
            if (entry == null || entry.Fields == null)
            {
                return false;
            }

            for (int i = 0; i < entry.Fields.Length; i++)
            {
                if (string.Equals(entry.Fields[i], DlcField, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves a field value to a dictionary. A missing node gives a new empty dictionary only
        /// when allowMissing is set. Otherwise the node is unwrapped and must be a dictionary or an
        /// object with a State; other kinds give null.
        /// </summary>
        private static DictionaryNode ToDictionary(Node node, string field, bool allowMissing)
        {
            if (node == null)
            {
                if (allowMissing)
                {
                    return new DictionaryNode();
                }
            }

            // With a null node and allowMissing false, Unwrap keeps null and the method returns
            // null.
            node = Unwrap(node);
            DictionaryNode dictionary = node as DictionaryNode;
            if (dictionary == null && node is ObjectNode)
            {
                dictionary = ((ObjectNode)node).State;
            }
            return dictionary;
        }

        /// <summary>
        /// Peels wrapper layers: an object with a single-entry state becomes that entry's value, a
        /// reduced call becomes its Result, and a one-item tuple becomes its item. The walk stops
        /// after 16 steps or at a node already visited, so cyclic memo references cannot loop. An
        /// object with several state entries is returned unchanged; an object whose state is {k: 1}
        /// reads as the integer 1.
        /// </summary>
        private static Node Unwrap(Node node)
        {
            HashSet<Node> seen = new HashSet<Node>();
            Node current = node;
            for (int i = 0; i < 16 && current != null; i++)
            {
                if (!seen.Add(current))
                {
                    return current;
                }

                ObjectNode obj = current as ObjectNode;
                if (obj != null && obj.State != null)
                {
                    if (obj.State.Entries.Count == 1)
                    {
                        current = obj.State.Entries[0].Value;
                        continue;
                    }
                    return current;
                }

                ReducedNode reduced = current as ReducedNode;
                if (reduced != null && reduced.Result != null)
                {
                    current = reduced.Result;
                    continue;
                }

                TupleNode tuple = current as TupleNode;
                if (tuple != null && tuple.Items.Count == 1)
                {
                    current = tuple.Items[0];
                    continue;
                }
                break;
            }
            return current;
        }

        /// <summary>
        /// Membership test on dictionary keys or set elements by NodeKey; lists and every other
        /// type give false.
        /// </summary>
        private static bool ContainsKey(Node node, Node key)
        {
            node = Unwrap(node);
            DictionaryNode dictionary = node as DictionaryNode;
            if (dictionary != null)
            {
                return dictionary.Contains(key);
            }
            SetNode set = node as SetNode;
            return set != null && set.Contains(key);
        }

        /// <summary>
        /// Accepts a set, a list or a tuple of strings. The first non-string item stops the read
        /// with false, leaving the earlier strings in output. Duplicates collapse in the ordinal
        /// HashSet.
        /// </summary>
        private static bool TryReadStringSet(Node node, HashSet<string> output)
        {
            node = Unwrap(node);
            SetNode set = node as SetNode;
            if (set != null)
            {
                foreach (Node item in set.Items)
                {
                    string value;
                    if (!TryAsString(Unwrap(item), out value))
                    {
                        return false;
                    }
                    output.Add(value);
                }
                return true;
            }

            ListNode list = node as ListNode;
            TupleNode tuple = node as TupleNode;
            if (list == null && tuple == null)
            {
                return false;
            }
            IList<Node> items = list == null ? tuple.Items : list.Items;
            for (int i = 0; i < items.Count; i++)
            {
                string value;
                if (!TryAsString(Unwrap(items[i]), out value))
                {
                    return false;
                }
                output.Add(value);
            }
            return true;
        }

        /// <summary>
        /// Unwraps first, so text inside a one-item tuple also reads as text.
        /// </summary>
        private static bool TryAsString(Node node, out string value)
        {
            TextNode text = Unwrap(node) as TextNode;
            if (text != null)
            {
                value = text.Value;
                return true;
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Boolean nodes convert directly; integers convert only when 0 or 1, so 2 gives false with
        /// value false.
        /// </summary>
        private static bool TryAsBoolean(Node node, out bool value)
        {
            BoolNode boolean = Unwrap(node) as BoolNode;
            if (boolean != null)
            {
                value = boolean.Value;
                return true;
            }
            IntNode integer = Unwrap(node) as IntNode;
            if (integer != null && (integer.Value == 0 || integer.Value == 1))
            {
                value = integer.Value != 0;
                return true;
            }
            value = false;
            return false;
        }

        private static bool TryAsInt64(Node node, out long value)
        {
            IntNode integer = Unwrap(node) as IntNode;
            if (integer != null)
            {
                value = integer.Value;
                return true;
            }
            value = 0L;
            return false;
        }

        /// <summary>
        /// Integers widen to double, so a change time stored as int 42 reads as 42.0; booleans and
        /// text are rejected.
        /// </summary>
        private static bool TryAsDouble(Node node, out double value)
        {
            IntNode integer = Unwrap(node) as IntNode;
            if (integer != null)
            {
                value = integer.Value;
                return true;
            }
            FloatNode number = Unwrap(node) as FloatNode;
            if (number != null)
            {
                value = number.Value;
                return true;
            }
            value = 0.0;
            return false;
        }

        /// <summary>
        /// Structural equality through canonical keys. Sets and dictionaries sort their parts, so
        /// two dictionaries with the same items in different order are equal.
        /// </summary>
        private static bool NodesEqual(Node left, Node right)
        {
            return NodeKey(left) == NodeKey(right);
        }

        /// <summary>
        /// Canonical string for a node, used for set and dictionary lookups and equality. Text
        /// carries its length before a colon, so the single text a;b keys as T3:a;b and differs
        /// from two items T1:a;T1:b. Other examples: None gives N, True gives B1, 42 gives I42, and
        /// a tuple of text a and b gives QT1:a;T1:b.
        /// </summary>
        private static string NodeKey(Node node)
        {
            if (node == null)
            {
                // A null reference and None share the key N, so a ReducedNode with no Result keys
                // the same as one whose Result is None.
                return "N";
            }
            if (node is NullNode)
            {
                return "N";
            }
            if (node is BoolNode)
            {
                return ((BoolNode)node).Value ? "B1" : "B0";
            }
            if (node is IntNode)
            {
                return "I" + ((IntNode)node).Value.ToString(CultureInfo.InvariantCulture);
            }
            if (node is FloatNode)
            {
                // The round-trip format keeps every bit of the double, so different floats get
                // different keys.
                return "F" + ((FloatNode)node).Value.ToString("R", CultureInfo.InvariantCulture);
            }
            if (node is TextNode)
            {
                TextNode text = (TextNode)node;
                return (text.IsBytes ? "Y" : "T") + text.Value.Length.ToString(CultureInfo.InvariantCulture) + ":" + text.Value;
            }
            if (node is TupleNode)
            {
                return "Q" + string.Join(";", ((TupleNode)node).Items.Select(NodeKey).ToArray());
            }
            if (node is ListNode)
            {
                return "L" + string.Join(";", ((ListNode)node).Items.Select(NodeKey).ToArray());
            }
            if (node is SetNode)
            {
                return "S" + string.Join(";", ((SetNode)node).Items.Select(NodeKey).OrderBy(x => x, StringComparer.Ordinal).ToArray());
            }
            if (node is DictionaryNode)
            {
                return "D" + string.Join(";", ((DictionaryNode)node).Entries.Select(x => NodeKey(x.Key) + "=" + NodeKey(x.Value)).OrderBy(x => x, StringComparer.Ordinal).ToArray());
            }
            if (node is ObjectNode)
            {
                ObjectNode obj = (ObjectNode)node;
                // Objects are keyed by class name and state only; their constructor arguments are
                // not part of the key.
                return "O" + obj.Class + ":" + NodeKey(obj.State);
            }
            if (node is ReducedNode)
            {
                ReducedNode reduced = (ReducedNode)node;
                return "R" + NodeKey(reduced.Callable) + ":" + NodeKey(reduced.Arguments) + ":" + NodeKey(reduced.Result);
            }
            if (node is GlobalNode)
            {
                return "G" + ((GlobalNode)node).Module + ":" + ((GlobalNode)node).Name;
            }
            // Any other subtype keys by its type name alone, so all its instances compare equal.
            return node.GetType().FullName;
        }


        /// <summary>
        /// Returns { galleryDone, scenesDone, galleryTotal, scenesTotal } in that order. Scenes
        /// always total 34. With no save files and no DLC the result is { 0, 0, 59, 34 }.
        /// </summary>
        internal static int[] ReadCounts(string gameRoot)
        {
            // Throws when the root is blank or not an existing directory. The DLC is present when
            // game/dlc.flag exists under the root. In that case all 35 DLC slots join the total
            // and count as done, so no saves with the DLC give { 35, 0, 94, 34 }.
            string normalizedRoot = NormalizeGameRoot(gameRoot);
            MergedState state = ReadMergedState(normalizedRoot);
            bool hasDlc = File.Exists(Path.Combine(normalizedRoot, "game", "dlc.flag"));

            int galleryTotal = 0;
            int scenesTotal = Scenes.Length;
            int galleryDone = 0;
            int scenesDone = 0;

            foreach (GalleryEntry entry in Gallery)
            {
                // Without the DLC, its slots are left out of both figures, not counted as locked.
                if (!hasDlc && IsDlcEntry(entry))
                {
                    continue;
                }
                galleryTotal += entry.ImageCount;
                if (IsAnyTrue(state, entry.Fields, hasDlc))
                {
                    galleryDone += entry.ImageCount;
                }
            }

            foreach (SceneEntry entry in Scenes)
            {
                if (IsAnyTrue(state, entry.Fields))
                {
                    scenesDone++;
                }
            }

            return new int[] { galleryDone, scenesDone, galleryTotal, scenesTotal };
        }

        /// <summary>
        /// Reads at most one file from the user save directory and at most one from game/saves,
        /// merges them, and then re-checks each file. If either changed after it was parsed, the
        /// call fails with IOException and no state is returned. Finding no files at all gives an
        /// empty MergedState.
        /// </summary>
        internal static MergedState ReadMergedState(string gameRoot)
        {
            string normalizedRoot = NormalizeGameRoot(gameRoot);
            string userDirectory = ResolveUserSaveDirectory();
            string installDirectory = Path.Combine(normalizedRoot, "game", "saves");

            List<PersistentSnapshot> snapshots = new List<PersistentSnapshot>();
            // The user directory is added first, so its snapshot gets Order 0 and wins ties on
            // write time.
            AddSelectedSnapshot(snapshots, userDirectory);
            AddSelectedSnapshot(snapshots, installDirectory);

            // Oldest write time first. File order only decides equal change times, where the
            // earlier file keeps its value, and the key order of union fields.
            snapshots.Sort(delegate (PersistentSnapshot a, PersistentSnapshot b)
            {
                int compareTime = a.LastWriteUtc.CompareTo(b.LastWriteUtc);
                if (compareTime != 0)
                {
                    return compareTime;
                }
                return a.Order.CompareTo(b.Order);
            });

            MergedState merged = new MergedState();
            // One "now" for all merges, so every snapshot is clamped against the same instant.
            DateTime now = DateTime.UtcNow;
            for (int i = 0; i < snapshots.Count; i++)
            {
                merged.Merge(snapshots[i], now);
            }
            // Verification runs after all parsing and merging, so a change anywhere in that window
            // is caught.
            for (int i = 0; i < snapshots.Count; i++)
            {
                snapshots[i].VerifyUnchanged();
            }
            return merged;
        }

        /// <summary>
        /// ProbeFile has only these two results; a directory at the path or an I/O failure throws
        /// instead.
        /// </summary>
        private enum PathProbe
        {
            Missing,
            File,
        }

        /// <summary>
        /// persistent.new is preferred over persistent in the same directory, and only one of them
        /// is parsed. A directory with neither adds nothing. Order is the list count before adding.
        /// </summary>
        private static void AddSelectedSnapshot(List<PersistentSnapshot> snapshots, string directory)
        {
            string selectedPath = null;
            string newPath = Path.Combine(directory, "persistent.new");
            string oldPath = Path.Combine(directory, "persistent");

            if (ProbeFile(newPath) == PathProbe.File)
            {
                selectedPath = newPath;
            }
            else if (ProbeFile(oldPath) == PathProbe.File)
            {
                selectedPath = oldPath;
            }

            if (selectedPath == null)
            {
                return;
            }
            snapshots.Add(ParseSnapshot(selectedPath, snapshots.Count));
        }

        /// <summary>
        /// A missing file or directory gives Missing. A directory at the path raises
        /// InvalidDataException. Access denied and other I/O errors are rethrown to the caller.
        /// </summary>
        private static PathProbe ProbeFile(string path)
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    throw new InvalidDataException("持久化路径不是文件: " + path);
                }
                return PathProbe.File;
            }
            catch (FileNotFoundException)
            {
                return PathProbe.Missing;
            }
            catch (DirectoryNotFoundException)
            {
                return PathProbe.Missing;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (IOException)
            {
                throw;
            }
        }

        private static PersistentSnapshot ParseSnapshot(string path, int order)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                throw new FileNotFoundException("持久化文件不存在。", path);
            }
            // Empty files and files over MaxCompressedBytes (64 MiB) are rejected before any bytes
            // are read.
            if (info.Length <= 0 || info.Length > MaxCompressedBytes)
            {
                throw new InvalidDataException("持久化文件大小不受支持。");
            }

            DateTime timestamp = info.LastWriteTimeUtc;
            // The size and time captured here are what ReadStableBytes and later VerifyUnchanged
            // compare against.
            byte[] compressed = ReadStableBytes(path, info.Length, timestamp);
            byte[] pickle = InflateZlib(compressed);
            PickleReader reader = new PickleReader(pickle);
            Node root = reader.Parse();

            ObjectNode objectRoot = root as ObjectNode;
            // The root must be a renpy.persistent.Persistent object with state; anything else, a
            // plain dictionary included, is rejected.
            if (objectRoot == null || objectRoot.Class == null || !string.Equals(objectRoot.Class.Module, "renpy.persistent", StringComparison.Ordinal) || !string.Equals(objectRoot.Class.Name, "Persistent", StringComparison.Ordinal))
            {
                throw new InvalidDataException("不是 The Grey Dream 的 Ren'Py Persistent 对象。");
            }
            if (objectRoot.State == null)
            {
                throw new InvalidDataException("Persistent 对象没有状态字典。");
            }

            Dictionary<string, Node> fields = new Dictionary<string, Node>(StringComparer.Ordinal);
            foreach (KeyValuePair<Node, Node> entry in objectRoot.State.Entries)
            {
                string key;
                // Keys may be Unicode or byte strings. A non-string key or an empty name fails the
                // whole file. A Unicode key and a byte-string key with the same characters map to
                // one name here, and the later entry wins.
                if (!TryAsString(entry.Key, out key) || string.IsNullOrEmpty(key))
                {
                    throw new InvalidDataException("Persistent 字段名不是字符串。");
                }
                fields[key] = entry.Value;
            }

            Dictionary<string, double> changed = new Dictionary<string, double>(StringComparer.Ordinal);
            Node changedNode;
            if (fields.TryGetValue("_changed", out changedNode))
            {
                // _changed must resolve to a dictionary of string keys and finite numeric values;
                // one bad entry fails the whole snapshot.
                DictionaryNode changedDictionary = ToDictionary(changedNode, "_changed", false);
                if (changedDictionary == null)
                {
                    throw new InvalidDataException("Persistent._changed 不是字典。");
                }
                foreach (KeyValuePair<Node, Node> entry in changedDictionary.Entries)
                {
                    string key;
                    double value;
                    if (!TryAsString(entry.Key, out key) || !TryAsDouble(Unwrap(entry.Value), out value) || double.IsNaN(value) || double.IsInfinity(value))
                    {
                        throw new InvalidDataException("Persistent._changed 格式无效。");
                    }
                    changed[key] = value;
                }
            }

            return new PersistentSnapshot(path, order, timestamp, info.Length, fields, changed);
        }

        /// <summary>
        /// Reads the whole file with other readers allowed but writers blocked (FileShare.Read).
        /// Afterwards it compares size and write time with the values seen before opening; a
        /// mismatch raises IOException.
        /// </summary>
        private static byte[] ReadStableBytes(string path, long length, DateTime timestamp)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length != length)
                {
                    throw new IOException("持久化文件大小发生变化。");
                }
                // The cast stays in range because ParseSnapshot caps the length at 64 MiB.
                byte[] data = new byte[(int)length];
                int position = 0;
                // Read may return fewer bytes than asked, hence the loop; a zero return before the
                // buffer is full raises EndOfStreamException.
                while (position < data.Length)
                {
                    int read = stream.Read(data, position, data.Length - position);
                    if (read <= 0)
                    {
                        throw new EndOfStreamException("持久化文件读取不完整。");
                    }
                    position += read;
                }
                FileInfo after = new FileInfo(path);
                if (!after.Exists || after.Length != length || after.LastWriteTimeUtc != timestamp)
                {
                    throw new IOException("持久化文件在读取期间发生变化。");
                }
                return data;
            }
        }

        /// <summary>
        /// Size caps: 64 MiB of compressed input and 128 MiB after inflating.
        /// </summary>
        private const int MaxCompressedBytes = 64 * 1024 * 1024;
        private const int MaxInflatedBytes = 128 * 1024 * 1024;
        private const int MaxPickleDepth = 4096;

        /// <summary>
        /// Checks the two-byte zlib header and inflates the raw deflate data between the header and
        /// the four-byte trailer. It then compares the big-endian Adler-32 trailer with the output.
        /// Six bytes is the smallest accepted frame: 2 header bytes and 4 trailer bytes.
        /// </summary>
        private static byte[] InflateZlib(byte[] compressed)
        {
            if (compressed == null || compressed.Length < 6)
            {
                throw new InvalidDataException("zlib 数据过短。");
            }

            int cmf = compressed[0];
            int flg = compressed[1];
            // Requires method 8 (deflate), a window exponent of at most 7, (CMF·256+FLG) divisible
            // by 31, and no preset dictionary. Example: 78 9C is 0x789C = 30876 = 31 × 996, so it
            // is accepted.
            if ((cmf & 0x0F) != 8 || (cmf >> 4) > 7 || (((cmf << 8) + flg) % 31) != 0 || (flg & 0x20) != 0)
            {
                throw new InvalidDataException("不支持的 zlib 头。");
            }

            int deflateLength = compressed.Length - 6;
            using (MemoryStream raw = new MemoryStream(compressed, 2, deflateLength, false))
            using (System.IO.Compression.DeflateStream inflater = new System.IO.Compression.DeflateStream(raw, System.IO.Compression.CompressionMode.Decompress, true))
            using (MemoryStream output = new MemoryStream())
            {
                byte[] chunk = new byte[81920];
                int total = 0;
                int read;
                while ((read = inflater.Read(chunk, 0, chunk.Length)) > 0)
                {
                    total += read;
                    // Checked after each chunk, so output stops within one 80 KiB chunk past the
                    // 128 MiB limit.
                    if (total > MaxInflatedBytes)
                    {
                        throw new InvalidDataException("解压后的持久化数据过大。");
                    }
                    output.Write(chunk, 0, read);
                }

                byte[] inflated = output.ToArray();
                // The zlib trailer is big-endian, unlike the pickle's little-endian integers.
                uint expected = ((uint)compressed[compressed.Length - 4] << 24)
                    | ((uint)compressed[compressed.Length - 3] << 16)
                    | ((uint)compressed[compressed.Length - 2] << 8)
                    | compressed[compressed.Length - 1];
                if (Adler32(inflated) != expected)
                {
                    throw new InvalidDataException("zlib 校验和不匹配。");
                }
                return inflated;
            }
        }

        /// <summary>
        /// Example: the single byte 0x61 gives a = 98 and b = 98, so the result is 0x00620062.
        /// Reducing at each step keeps a and b below 65521, so the uint sums cannot overflow.
        /// </summary>
        private static uint Adler32(byte[] bytes)
        {
            uint a = 1;
            uint b = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                a = (a + bytes[i]) % 65521U;
                b = (b + a) % 65521U;
            }
            return (b << 16) | a;
        }

        private static string NormalizeGameRoot(string gameRoot)
        {
            if (string.IsNullOrWhiteSpace(gameRoot))
            {
                throw new InvalidDataException("未指定游戏目录。");
            }
            // Trims whitespace, resolves a relative path against the current directory and strips
            // trailing separators, so the later Path.Combine calls see a clean root.
            string normalized = Path.GetFullPath(gameRoot.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!Directory.Exists(normalized))
            {
                throw new DirectoryNotFoundException(normalized);
            }
            return normalized;
        }

        /// <summary>
        /// Looks in APPDATA, then the ApplicationData folder, then the user profile, for RenPy plus
        /// SaveDirectoryName. If that holds no persistent file, it tries RENPY_PATH_TO_SAVES,
        /// appending SaveDirectoryName unless the last segment already matches, case-insensitively.
        /// Malformed paths in that variable are ignored. When nothing is found, the default
        /// directory is still returned, and AddSelectedSnapshot then adds no snapshot for it.
        /// </summary>
        private static string ResolveUserSaveDirectory()
        {
            string roamingRoot = Environment.GetEnvironmentVariable("APPDATA");
            if (string.IsNullOrWhiteSpace(roamingRoot))
            {
                roamingRoot = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            if (string.IsNullOrWhiteSpace(roamingRoot))
            {
                roamingRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }

            string renpyRoot = Path.Combine(roamingRoot, "RenPy");
            string directory = Path.Combine(renpyRoot, SaveDirectoryName);
            if (HasSelectedPersistentFile(directory))
            {
                return directory;
            }

            string configuredPath = Environment.GetEnvironmentVariable("RENPY_PATH_TO_SAVES");
            if (!string.IsNullOrWhiteSpace(configuredPath))
            {
                try
                {
                    string configured = Path.GetFullPath(configuredPath.Trim());
                    string configuredName = Path.GetFileName(configured.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (!string.Equals(configuredName, SaveDirectoryName, StringComparison.OrdinalIgnoreCase))
                    {
                        configured = Path.Combine(configured, SaveDirectoryName);
                    }
                    if (HasSelectedPersistentFile(configured))
                    {
                        return configured;
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (NotSupportedException)
                {
                }
            }
            return directory;
        }

        /// <summary>
        /// Same preference as AddSelectedSnapshot. A directory at either path raises instead of
        /// returning false.
        /// </summary>
        private static bool HasSelectedPersistentFile(string directory)
        {
            if (ProbeFile(Path.Combine(directory, "persistent.new")) == PathProbe.File)
            {
                return true;
            }
            return ProbeFile(Path.Combine(directory, "persistent")) == PathProbe.File;
        }
    }
}
