/*
 * Writes a replay's preamble and header and reads a whole replay back into a ReplayData. OpenWrite
 * writes the uncompressed magic and version, then returns a writer over a deflate stream with the
 * header already written; records follow, each a tag byte and a body. Read inflates the stream and
 * dispatches on tags until the End tag or end of data, tracking recorded object IDs in a live map
 * so records store object-list indices rather than raw IDs. The order of records matters: an
 * object, audio source or HUD element must be defined before records use it, and an RPC's sounds
 * come before that RPC's own record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Streplay
{
    /// <summary>
    /// Encoding and decoding of the replay format.
    /// </summary>
    internal static class ReplayIO
    {
        public static BinaryWriter OpenWrite(string path, ReplayHeader h)
        {
            // FileShare.Read lets a reader open the file while it is still being written.
            var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 16);
            fs.Write(Magic, 0, 4);
            fs.Write(BitConverter.GetBytes(h.Version), 0, 4);

            // Compression level 1 is the fastest Deflater setting; everything written from here on
            // is compressed, so only the magic and version stay readable as raw bytes.
            var deflate = new ICSharpCode.SharpZipLib.Zip.Compression.Streams.DeflaterOutputStream(
                fs, new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(1), 1 << 16);
            // The caller owns the returned writer; closing it closes the buffered, deflate and
            // file streams in turn, which pushes out the last buffered and compressed bytes.
            BinaryWriter w = new NoGarbageWriter(new BufferedStream(deflate, 1 << 16));
            w.Write(h.GameVersion);
            w.Write(h.PluginVersion);
            w.Write(h.Scene);
            w.Write(h.StartUtcTicks);
            w.Write(h.SessionId);
            w.Write(h.RoundIndex);
            w.Write(h.SampleRate);
            return w;
        }

        /// <summary>
        /// Writes floats and doubles through their integer bit patterns.
        /// </summary>
        private sealed class NoGarbageWriter : BinaryWriter
        {
            public NoGarbageWriter(Stream s) : base(s) { }

            /// <summary>
            /// BinaryWriter writes ints little-endian, so the bytes match what ReadSingle and
            /// ReadDouble expect.
            /// </summary>
            public override void Write(float value) => base.Write(BitConverter.SingleToInt32Bits(value));
            public override void Write(double value) => base.Write(BitConverter.DoubleToInt64Bits(value));
        }

        /// <summary>
        /// Vectors take 12 bytes and quaternions 16, in x, y, z, w order; ReadVec3 and ReadQuat
        /// read them back in the same order.
        /// </summary>
        public static void Write(this BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public static void Write(this BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }

        /// <summary>
        /// Quaternions as four 16-bit components, for the per-frame bone stream.
        /// </summary>
        public static void WriteQuatPacked(this BinaryWriter w, Quaternion q)
        {
            // The clamp keeps the product within short range. For example, a component of 0.7071
            // becomes round(23169.5) = 23170, which reads back as 0.70711, so precision is about
            // 1/32767 per component.
            w.Write((short)Mathf.RoundToInt(Mathf.Clamp(q.x, -1f, 1f) * 32767f));
            w.Write((short)Mathf.RoundToInt(Mathf.Clamp(q.y, -1f, 1f) * 32767f));
            w.Write((short)Mathf.RoundToInt(Mathf.Clamp(q.z, -1f, 1f) * 32767f));
            w.Write((short)Mathf.RoundToInt(Mathf.Clamp(q.w, -1f, 1f) * 32767f));
        }

        public static Quaternion ReadQuatPacked(BinaryReader r)
        {
            // Each component is divided by the same 32767 scale used by WriteQuatPacked.
            var q = new Quaternion(r.ReadInt16() / 32767f, r.ReadInt16() / 32767f,
                                   r.ReadInt16() / 32767f, r.ReadInt16() / 32767f);
            // Rounding leaves the quaternion slightly off unit length, so it is renormalized; an
            // all-zero quaternion has no direction and becomes identity.
            float m = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return m > 1e-5f ? new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m) : Quaternion.identity;
        }
        public static Vector3 ReadVec3(this BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public static Quaternion ReadQuat(this BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// The first four bytes of every replay file, checked by Read before anything else.
        /// </summary>
        private static readonly byte[] Magic = { (byte)'S', (byte)'T', (byte)'R', (byte)'P' };

        // ----------------------------------------------------------------
        // Reading
        // ----------------------------------------------------------------

        public static ReplayData Read(string path)
        {
            var rp = new ReplayData();

            // FileShare.ReadWrite allows opening a file that a writer still holds open; such a
            // file usually has no End record yet and comes back Truncated.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16))
            {
                // One read takes the magic and the int32 version together; a file shorter than
                // eight bytes fails the check.
                var magic = new byte[8];
                if (fs.Read(magic, 0, 8) != 8 || magic[0] != Magic[0] || magic[1] != Magic[1] ||
                    magic[2] != Magic[2] || magic[3] != Magic[3])
                    throw new InvalidDataException("Not a STREPLAY file");

                int version = BitConverter.ToInt32(magic, 4);
                // Older versions are accepted, and fields added since then are read only when
                // their version allows. Newer versions are rejected because their layout cannot be
                // predicted.
                if (version > ReplayHeader.CurrentVersion)
                    throw new InvalidDataException(string.Format(
                        "Replay version {0} is newer than this plugin supports ({1})", version, ReplayHeader.CurrentVersion));

                using (var r = new BinaryReader(new BufferedStream(new ICSharpCode.SharpZipLib.Zip.Compression.Streams.InflaterInputStream(fs), 1 << 16)))
                {
                    // Initializer members are evaluated in source order, so the reads follow
                    // OpenWrite's header order exactly.
                    var h = new ReplayHeader
                    {
                        Version = version,
                        GameVersion = r.ReadString(), PluginVersion = r.ReadString(),
                        Scene = r.ReadString(), StartUtcTicks = r.ReadInt64(),
                        SessionId = r.ReadString(), RoundIndex = r.ReadInt32(), SampleRate = r.ReadSingle()
                    };
                    rp.Header = h;

                    // The object index of every recorded ID while that object is alive.
                    var live = new Dictionary<int, int>();

                    // Per recorded ID: which bones carry a position as well as a rotation.
                    var boneRoots = new Dictionary<int, bool[]>();

                    // Sounds whose cause is an RPC, waiting for that RPC's own record.
                    var waiting = new List<SoundEvent>();

                    try
                    {
                        for (;;)
                        {
                            // The tag is read through the base stream so that the end of the data
                            // shows up as -1 rather than an exception.
                            int tag = r.BaseStream.ReadByte();
                            // Data that ends cleanly at a record boundary but has no End record
                            // still counts as truncated.
                            if (tag < 0) { rp.Truncated = true; break; }
                            if (tag == Rec.End) { rp.Duration = r.ReadSingle(); break; }

                            switch ((byte)tag)
                            {
                                case Rec.ObjectInfo:
                                {
                                    // Index is the object's position in rp.Objects; the live map
                                    // and every resolved reference store this index instead of the
                                    // recorded ID.
                                    var o = new ObjectInfo
                                    {
                                        Index = rp.Objects.Count,
                                        SpawnTime = r.ReadSingle(), ObjectId = r.ReadInt32(),
                                        IsSceneObject = r.ReadBoolean(), SceneId = r.ReadUInt64(),
                                        PrefabId = r.ReadUInt16(), CollectionId = r.ReadUInt16(),
                                        Name = r.ReadString(), IsPlayer = r.ReadBoolean()
                                    };
                                    // Each list has a ushort count, so it holds at most 65535
                                    // entries.
                                    o.ChildPaths = new string[r.ReadUInt16()];
                                    for (int i = 0; i < o.ChildPaths.Length; i++) o.ChildPaths[i] = r.ReadString();
                                    o.AnimPaths = new string[r.ReadUInt16()];
                                    for (int i = 0; i < o.AnimPaths.Length; i++) o.AnimPaths[i] = r.ReadString();
                                    // Version 1 files carry no viewmodel paths, and versions
                                    // before 3 carry no bones; those arrays keep their empty
                                    // defaults.
                                    if (version >= 2)
                                    {
                                        o.VmPaths = new string[r.ReadUInt16()];
                                        for (int i = 0; i < o.VmPaths.Length; i++) o.VmPaths[i] = r.ReadString();
                                    }
                                    if (version >= 3)
                                    {
                                        int n = r.ReadUInt16();
                                        o.BonePaths  = new string[n];
                                        o.BoneIsRoot = new bool[n];
                                        for (int i = 0; i < n; i++) { o.BonePaths[i] = r.ReadString(); o.BoneIsRoot[i] = r.ReadBoolean(); }
                                        // Keyed by the recorded ID: a new object under that ID
                                        // replaces the layout, and after a despawn the ID keeps
                                        // the last object's, which its frame records still carry.
                                        boneRoots[o.ObjectId] = o.BoneIsRoot;
                                    }
                                    // A new object under an ID still alive ends the previous one.
                                    if (live.TryGetValue(o.ObjectId, out int clash) && rp.Objects[clash].DespawnTime == float.MaxValue)
                                        rp.Objects[clash].DespawnTime = o.SpawnTime;
                                    // Example: ID 12 spawned at 3.0 and still alive, then a new
                                    // ObjectInfo for 12 at 9.0: the first object gets DespawnTime
                                    // 9.0, and 12 now maps to the new index.
                                    live[o.ObjectId] = o.Index;
                                    rp.Objects.Add(o);
                                    break;
                                }
                                case Rec.PlayerInfo:
                                {
                                    // The body is always read in full, even when the ID is not
                                    // live, so the stream stays aligned.
                                    int obj = r.ReadInt32();
                                    var p = new PlayerInfo
                                    {
                                        PlayerId = r.ReadInt32(), SteamId = r.ReadUInt64(),
                                        Name = r.ReadString(), IsLocal = r.ReadBoolean(), Mat = r.ReadInt32()
                                    };
                                    // A player record for an unknown or despawned ID is dropped.
                                    // In pre-6 files, the player's material becomes the cosmetics
                                    // unless a Cosmetics record already set them.
                                    if (live.TryGetValue(obj, out int i))
                                    {
                                        rp.Objects[i].Player = p;
                                        // From version 6 on, cosmetics have their own record.
                                        if (version < 6 && rp.Objects[i].Cosmetics == null)
                                            rp.Objects[i].Cosmetics = new Cosmetics { Mat = p.Mat };
                                    }
                                    break;
                                }
                                case Rec.Cosmetics:
                                {
                                    int obj = r.ReadInt32();
                                    var c = new Cosmetics { Mat = r.ReadInt32(), Cig = r.ReadInt32(), Hat = r.ReadString() };
                                    // A Cosmetics record for an ID that is not live is read and
                                    // discarded.
                                    if (live.TryGetValue(obj, out int i)) rp.Objects[i].Cosmetics = c;
                                    break;
                                }
                                case Rec.Despawn:
                                {
                                    float t = r.ReadSingle();
                                    int obj = r.ReadInt32();
                                    if (live.TryGetValue(obj, out int i)) rp.Objects[i].DespawnTime = t;
                                    // After removal, later frames, sounds and events with this ID
                                    // resolve to -1 and are dropped or left unlinked.
                                    live.Remove(obj);
                                    break;
                                }
                                case Rec.Frame:
                                {
                                    // Frames are appended in file order; the AudioFrame, View and
                                    // UiFrame records that follow attach to whichever frame is
                                    // last.
                                    rp.Frames.Add(ReadFrame(r, live, version, boneRoots));
                                    break;
                                }
                                case Rec.Event:
                                {
                                    // Matching compares exact float timestamps, which works
                                    // because a sound and its RPC are written with the same value.
                                    var e = ReadEvent(r, live);
                                    // Claim only the waiting sounds with this RPC's timestamp.
                                    foreach (var s in waiting)
                                        if (s.T == e.T)
                                        {
                                            s.Rpc = e;
                                            (e.Sounds ??= new List<SoundEvent>()).Add(s);
                                        }
                                    // Waiting sounds without a matching timestamp are discarded
                                    // here; they stay in rp.Sounds with Rpc null.
                                    waiting.Clear();
                                    rp.Events.Add(e);
                                    break;
                                }
                                case Rec.Sound:
                                {
                                    var s = ReadSound(r, live);
                                    rp.Sounds.Add(s);
                                    if (s.InRpc) waiting.Add(s);
                                    break;
                                }
                                case Rec.AudioSrc:
                                {
                                    // A source with an ID already in use replaces the old
                                    // definition, along with its timeline.
                                    var s = new AudioSrcInfo { Id = r.ReadInt32() };
                                    s.Obj = Resolve(live, r.ReadInt32());
                                    s.Path = r.ReadString();
                                    s.SourceIndex = r.ReadByte();
                                    // Obj holds a resolved index, or -1 when the owner is not
                                    // live.
                                    rp.AudioSources[s.Id] = s;
                                    break;
                                }
                                case Rec.AudioFrame:
                                {
                                    // State goes to the latest frame; before any frame exists it
                                    // is filed under frame 0 with time 0.
                                    int f  = Math.Max(0, rp.Frames.Count - 1);
                                    float t = rp.Frames.Count > 0 ? rp.Frames[f].T : 0f;
                                    int n = r.ReadUInt16();
                                    for (int i = 0; i < n; i++)
                                    {
                                        int id = r.ReadInt32();
                                        var st = new AudioSrcState
                                        {
                                            Playing = r.ReadBoolean(), Loop = r.ReadBoolean(),
                                            Clip = r.ReadString(), Volume = r.ReadSingle(),
                                            Pitch = r.ReadSingle(), PlayCount = r.ReadInt32(),
                                        };
                                        if (!rp.AudioSources.TryGetValue(id, out var src))
                                            throw new InvalidDataException($"Audio source {id} used before definition");
                                        // Frames and States are parallel lists, with one entry per
                                        // frame index, in increasing order.
                                        int last = src.States.Count - 1;
                                        // Example: the previous state is playing with PlayCount 4,
                                        // clip "a" and StartT 10.0, and at frame time 10.5
                                        // PlayCount is 5. That is a new play, so StartT becomes
                                        // 10.5. With the same count and clip, StartT stays 10.0.
                                        bool newPlay = last < 0 || !src.States[last].Playing || src.States[last].PlayCount != st.PlayCount || src.States[last].Clip != st.Clip;
                                        st.StartT = newPlay ? t : src.States[last].StartT;
                                        // A second state for the same source in the same frame
                                        // replaces the first, so each frame keeps only its last
                                        // state.
                                        if (last >= 0 && src.Frames[last] == f) src.States[last] = st;
                                        else { src.Frames.Add(f); src.States.Add(st); }
                                    }
                                    break;
                                }
                                case Rec.View:
                                {
                                    // As with audio, view state goes to the latest frame index, or
                                    // frame 0 if no frame has been read yet.
                                    int f  = Math.Max(0, rp.Frames.Count - 1);
                                    var v = new ViewState { Lens = r.ReadSingle(), Saturation = r.ReadSingle(), VmFov = r.ReadSingle() };
                                    // Only frames where a View record appears get an entry; a
                                    // reader holds the last entry until the next one.
                                    if (rp.ViewFrames.Count > 0 && rp.ViewFrames[rp.ViewFrames.Count - 1] == f)
                                        rp.ViewStates[rp.ViewStates.Count - 1] = v;
                                    else { rp.ViewFrames.Add(f); rp.ViewStates.Add(v); }
                                    break;
                                }
                                case Rec.UiElement:
                                {
                                    // Kind is read before the states because it decides how
                                    // UiState.Read parses each one.
                                    var e = new UiElementInfo { Id = r.ReadInt32(), Anchor = r.ReadByte(), Path = r.ReadString(), Kind = (UiKind)r.ReadByte() };
                                    // Before version 5 the dynamic fields are absent, and the
                                    // element keeps Dynamic false with default styling.
                                    if (version >= 5)
                                    {
                                        e.Dynamic = r.ReadBoolean();
                                        if (e.Dynamic)
                                        {
                                            e.ImageType = r.ReadByte();
                                            e.PreserveAspect = r.ReadBoolean();
                                            e.Font = r.ReadString();
                                            e.FontSize = r.ReadSingle();
                                            e.Alignment = r.ReadInt32();
                                            e.FontStyle = r.ReadInt32();
                                        }
                                    }
                                    // A redefinition with the same ID replaces the element and
                                    // drops its earlier states.
                                    rp.Ui[e.Id] = e;
                                    break;
                                }
                                case Rec.UiString:
                                {
                                    int id = r.ReadInt32();
                                    // A later string with the same ID overwrites the earlier one.
                                    rp.UiStrings[id] = r.ReadString();
                                    break;
                                }
                                case Rec.UiFrame:
                                {
                                    // HUD states follow the same rule as audio: the latest frame
                                    // index, with repeats in one frame overwriting.
                                    int f  = Math.Max(0, rp.Frames.Count - 1);
                                    int n  = r.ReadUInt16();
                                    for (int i = 0; i < n; i++)
                                    {
                                        int id = r.ReadInt32();
                                        // An unknown ID cannot be skipped, because the size of its
                                        // state depends on its Kind.
                                        if (!rp.Ui.TryGetValue(id, out var e)) throw new InvalidDataException($"HUD element {id} used before definition");
                                        var s = UiState.Read(r, e.Kind);
                                        if (e.Frames.Count > 0 && e.Frames[e.Frames.Count - 1] == f) e.States[e.States.Count - 1] = s;
                                        else { e.Frames.Add(f); e.States.Add(s); }
                                    }
                                    break;
                                }
                                case Rec.Marker:
                                    // Fields are read in the order Time, Label, Auto.
                                    rp.Markers.Add(new Marker { T = r.ReadSingle(), Label = r.ReadString(), Auto = r.ReadBoolean() });
                                    break;
                                // The record size is unknown, so reading cannot continue; the
                                // general catch below keeps everything read so far.
                                default:
                                    throw new InvalidDataException($"Unknown record tag {tag}");
                            }
                        }
                    }
                    catch (Exception ex) when (ex is EndOfStreamException || ex is ICSharpCode.SharpZipLib.SharpZipBaseException || ex is IOException)
                    {
                        // These exceptions come from data that stops or breaks mid-record, usually
                        // a file cut short. They are not logged.
                        rp.Truncated = true;
                    }
                    catch (Exception ex)
                    {
                        // Every frame up to here is good, so keep what was read.
                        rp.Truncated = true;
                        Plugin.Log.LogWarning($"{Path.GetFileName(path)} is damaged after {rp.Frames.Count} frames " +
                                              $"({ex.Message}); playing what was recorded before that");
                    }

                    // Without a usable End record, the replay lasts until its last frame. With no
                    // frames, Duration stays as read, which is 0 if End was never reached.
                    if (rp.Frames.Count > 0 && (rp.Truncated || rp.Duration <= 0))
                        rp.Duration = rp.Frames[rp.Frames.Count - 1].T;
                    return rp;
                }
            }
        }

        /// <summary>
        /// Negative IDs mean no object. Unknown or despawned IDs also map to -1, which callers
        /// treat as absent.
        /// </summary>
        private static int Resolve(Dictionary<int, int> live, int objectId)
            => objectId >= 0 && live.TryGetValue(objectId, out var i) ? i : -1;

        private static Frame ReadFrame(BinaryReader r, Dictionary<int, int> live, int version, Dictionary<int, bool[]> boneRoots)
        {
            var f = new Frame { T = r.ReadSingle(), CamPos = r.ReadVec3(), CamRot = r.ReadQuat(), CamFov = r.ReadSingle() };
            int n = r.ReadUInt16();
            var states = new List<ObjState>(n);
            for (int k = 0; k < n; k++)
            {
                int obj = r.ReadInt32();
                // Obj is the recorded ID; its resolved index goes into s.Obj, and the raw ID is
                // kept for the bone-flag lookup.
                var s = new ObjState { Obj = Resolve(live, obj), Active = r.ReadBoolean(), Pos = r.ReadVec3(), Rot = r.ReadQuat(), Scale = r.ReadVec3() };
                // Byte counts cap child transforms, animators, layers and parameters at 255 each.
                int bones = r.ReadByte();
                s.ChildPos = new Vector3[bones];
                s.ChildRot = new Quaternion[bones];
                for (int c = 0; c < bones; c++) { s.ChildPos[c] = r.ReadVec3(); s.ChildRot[c] = r.ReadQuat(); }
                int anims = r.ReadByte();
                s.Anims = new AnimState[anims];
                for (int a = 0; a < anims; a++)
                {
                    var an = new AnimState { Enabled = r.ReadBoolean() };
                    int layers = r.ReadByte();
                    an.Layers = new AnimLayer[layers];
                    for (int l = 0; l < layers; l++)
                        an.Layers[l] = new AnimLayer { Hash = r.ReadInt32(), Time = r.ReadSingle(), Weight = r.ReadSingle() };
                    int prm = r.ReadByte();
                    an.Params = new float[prm];
                    for (int p = 0; p < prm; p++) an.Params[p] = r.ReadSingle();
                    s.Anims[a] = an;
                }

                // The player block is present only when this flag is set, so the flag must be read
                // before any of its fields.
                s.HasPlayer = r.ReadBoolean();
                if (s.HasPlayer)
                {
                    s.GraphicsActive = r.ReadBoolean();
                    s.PovPos = r.ReadVec3();
                    s.PovRot = r.ReadQuat();
                    s.HeldRight = Resolve(live, r.ReadInt32());
                    s.HeldLeft = Resolve(live, r.ReadInt32());
                    // Files before version 2 store no viewmodel count; with a count of 0, VmActive
                    // and the arrays are not read and stay default.
                    int vmN = version >= 2 ? r.ReadByte() : 0;
                    if (vmN > 0)
                    {
                        s.VmActive = r.ReadBoolean();
                        s.VmPos = new Vector3[vmN];
                        s.VmRot = new Quaternion[vmN];
                        for (int g = 0; g < vmN; g++) { s.VmPos[g] = r.ReadVec3(); s.VmRot[g] = r.ReadQuat(); }
                    }
                    // BonePos has one entry per bone, but only root bones get a value; the rest
                    // stay Vector3.zero.
                    int boneN = version >= 3 ? r.ReadUInt16() : 0;
                    if (boneN > 0)
                    {
                        // Frames do not repeat the root flags, so they are looked up by the recorded
                        // ID, which keeps them after a despawn; without a flags entry only rotations
                        // are read, and a mismatch would shift every later field.
                        boneRoots.TryGetValue(obj, out var roots);
                        s.BoneRot = new Quaternion[boneN];
                        s.BonePos = new Vector3[boneN];
                        for (int i = 0; i < boneN; i++)
                        {
                            s.BoneRot[i] = ReadQuatPacked(r);
                            if (roots != null && i < roots.Length && roots[i]) s.BonePos[i] = r.ReadVec3();
                        }
                    }
                }
                // States for unresolved objects are read fully to keep alignment, then dropped, so
                // Objects can be shorter than the stored count.
                if (s.Obj >= 0) states.Add(s);
            }
            f.Objects = states.ToArray();
            return f;
        }

        // ----------------------------------------------------------------
        // Sound records
        // ----------------------------------------------------------------

        public static void WriteSound(BinaryWriter w, SoundEvent s, int objectId)
        {
            // The field order must match ReadSound exactly. The object is passed as a recorded ID,
            // because after reading, s.Obj holds an object-list index instead.
            w.Write(s.T); w.Write(s.Flags);
            w.Write(objectId);
            w.Write(s.Path ?? "");
            w.Write(s.SourceIndex);
            w.Write(s.Pos);
            w.Write(s.Clip ?? "");
            w.Write(s.VolumeScale);
            w.Write(s.SourceVolume);
            w.Write(s.Pitch);
            w.Write(s.SpatialBlend);
            w.Write(s.MinDistance); w.Write(s.MaxDistance); w.Write(s.Rolloff);
        }

        /// <summary>
        /// Initializer order is evaluation order, so these reads follow WriteSound's field order.
        /// </summary>
        private static SoundEvent ReadSound(BinaryReader r, Dictionary<int, int> live) => new SoundEvent
        {
            T = r.ReadSingle(), Flags = r.ReadByte(),
            Obj = Resolve(live, r.ReadInt32()),
            Path = r.ReadString(),
            SourceIndex = r.ReadByte(),
            Pos = r.ReadVec3(),
            Clip = r.ReadString(),
            VolumeScale = r.ReadSingle(), SourceVolume = r.ReadSingle(),
            Pitch = r.ReadSingle(), SpatialBlend = r.ReadSingle(),
            MinDistance = r.ReadSingle(), MaxDistance = r.ReadSingle(), Rolloff = r.ReadByte(),
        };

        private static ReplayEvent ReadEvent(BinaryReader r, Dictionary<int, int> live)
        {
            // ChildPath, ComponentType and Method are always present as strings, possibly empty.
            var e = new ReplayEvent { T = r.ReadSingle(), Obj = Resolve(live, r.ReadInt32()), ChildPath = r.ReadString(), ComponentType = r.ReadString(), Method = r.ReadString() };
            // A byte count caps an RPC at 255 arguments.
            int n = r.ReadByte();
            e.Args = new object[n];
            for (int i = 0; i < n; i++) e.Args[i] = ReadArg(r, live);
            return e;
        }

        private static object ReadArg(BinaryReader r, Dictionary<int, int> live)
        {
            byte kind = r.ReadByte();
            switch (kind)
            {
                case ArgTag.Null: return null;
                case ArgTag.Bool: return r.ReadBoolean();
                case ArgTag.Int: return r.ReadInt32();
                case ArgTag.Float: return r.ReadSingle();
                case ArgTag.String: return r.ReadString();
                case ArgTag.Vec3: return r.ReadVec3();
                case ArgTag.Quat: return r.ReadQuat();
                // The ID and path are both read, even if the ID resolves to nothing, so the stream
                // stays aligned.
                case ArgTag.ObjRef:
                {
                    int obj = r.ReadInt32();
                    string path = r.ReadString();
                    int i = Resolve(live, obj);
                    // A reference to an object that is not live becomes a null argument, not an
                    // ArgObjRef with -1.
                    return i < 0 ? null : new ArgObjRef { Obj = i, Path = path };
                }
                // Scene references keep only the path; resolving it against the loaded scene
                // happens at replay time.
                case ArgTag.SceneRef: return new ArgSceneRef { Path = r.ReadString() };
                case ArgTag.Long: return r.ReadInt64();
                case ArgTag.Double: return r.ReadDouble();
                case ArgTag.UInt: return r.ReadUInt32();
                case ArgTag.Byte: return r.ReadByte();
                case ArgTag.Short: return r.ReadInt16();
                case ArgTag.UShort: return r.ReadUInt16();
                case ArgTag.ULong: return r.ReadUInt64();
                case ArgTag.Color: return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case ArgTag.Vec2: return new Vector2(r.ReadSingle(), r.ReadSingle());
                // This exception reaches Read's general catch, which keeps the frames already read
                // and marks the replay truncated.
                default: throw new InvalidDataException($"Unknown arg tag {kind}");
            }
        }
    }
}
