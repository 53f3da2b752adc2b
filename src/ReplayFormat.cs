using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Streplay
{
    // ====================================================================
    // On-disk format.
    //
    //   "STRP"  int32 version  <deflate-compressed payload to end of file>
    //
    // The payload is the header followed by tagged records, ended by a
    // footer record carrying the duration.
    // ====================================================================

    /// <summary>Everything needed to line a replay up with the logs someone else is reading.</summary>
    internal sealed class ReplayHeader
    {
        /// <summary>
        /// Raising this makes older readers refuse the file outright, since Read throws on any
        /// version above its own.
        /// </summary>
        public const int CurrentVersion = 7;
        public int Version = CurrentVersion;

        public string GameVersion  = "";
        public string PluginVersion = "";
        public string Scene        = "";
        public long   StartUtcTicks;

        public string SessionId    = "";
        public int    RoundIndex;
        public float  SampleRate;
    }

    /// <summary>
    /// One object worth tracking.  <see cref="ObjectId"/> is what records
    /// reference; <see cref="Index"/> is its position in the replay's object list.
    /// </summary>
    internal sealed class ObjectInfo
    {
        public int    Index;
        public int    ObjectId;
        public bool   IsSceneObject;
        public ulong  SceneId;
        public ushort PrefabId, CollectionId;

        public string Name       = "";
        public string[] ChildPaths = new string[0];
        public string[] AnimPaths  = new string[0];
        public string[] VmPaths    = new string[0];
        public string[] BonePaths  = new string[0];
        /// <summary>
        /// Parallel to BonePaths, one flag per bone path; the reader uses it to know whether a
        /// bone's packed rotation is followed by a position.
        /// </summary>
        public bool[]   BoneIsRoot = new bool[0];     // whether a position is stored with each bone's rotation
        public bool   IsPlayer;

        public PlayerInfo Player;
        public Cosmetics Cosmetics;
        public float SpawnTime;
        /// <summary>
        /// float.MaxValue means still alive; the reader overwrites it on a despawn record or when a
        /// later object reuses the same ObjectId.
        /// </summary>
        public float DespawnTime = float.MaxValue;
    }

    internal sealed class PlayerInfo
    {
        public ulong SteamId;
        public string Name = "";
        public bool IsLocal;
        public int PlayerId = -1;
        public int Mat;
    }

    internal sealed class Cosmetics
    {
        public int Mat = -1, Cig = -1;
        public string Hat = "";
    }

    /// <summary>A sound as the game asked for it: at <see cref="T"/>, this clip, here, played this loudly.</summary>
    internal sealed class SoundEvent
    {
        public float T;
        public byte  Flags;
        /// <summary>
        /// Bit 0 of Flags marks a sound raised during an RPC; the reader holds such sounds until
        /// the next RPC record claims them.
        /// </summary>
        public bool  InRpc { get { return (Flags & SoundFlags.InRpc) != 0; } }

        /// <summary>Playback voice.</summary>
        public byte   SourceIndex;

        /// <summary>
        /// Object index into the replay's object list, not the network ObjectId; -1 when the ID was
        /// not alive when the sound was read.
        /// </summary>
        public int    Obj = -1;
        public string Path = "";
        public Vector3 Pos;

        /// <summary>The clip as the asset is named.</summary>
        public string Clip = "";

        /// <summary>
        /// VolumeScale multiplies SourceVolume, so a sound at 0.5 on a source at 0.8 plays at 0.4
        /// of full level.
        /// </summary>
        public float VolumeScale = 1f;      // argument to Play
        public float SourceVolume = 1f, Pitch = 1f, SpatialBlend;
        public float MinDistance = 1f, MaxDistance = 500f;
        public byte  Rolloff;                                // the curve's AudioRolloffMode

        /// <summary>The RPC this sound arrived with, when it arrived with one.</summary>
        public ReplayEvent Rpc;
    }

    /// <summary>
    /// One AudioSource's state during one frame.  PlayCount is what separates two
    /// back-to-back sounds — without it the second is invisible and the first appears
    /// to have lasted until the second.
    /// </summary>
    internal struct AudioSrcState
    {
        public bool   Playing, Loop;
        public string Clip;
        public float  Volume, Pitch;
        public int    PlayCount;
        /// <summary>
        /// Set by the reader, not stored: it carries over while the same clip keeps playing under
        /// the same PlayCount, and resets to the current frame time otherwise.
        /// </summary>
        public float  StartT;    // when this play began — seeking needs the offset into it

        /// <summary>
        /// Volume and pitch compare within 0.004 so tiny float drift does not count as a change;
        /// clip, loop, playing and PlayCount must match exactly.
        /// </summary>
        public bool SameAs(in AudioSrcState o)
            => Playing == o.Playing && Loop == o.Loop && Clip == o.Clip && PlayCount == o.PlayCount
            && Mathf.Abs(Volume - o.Volume) < 0.004f && Mathf.Abs(Pitch - o.Pitch) < 0.004f;
    }

    /// <summary>
    /// One AudioSource, with its own timeline of states keyed by frame index.
    /// </summary>
    internal sealed class AudioSrcInfo
    {
        public int    Id;
        public int    Obj;
        public byte   SourceIndex;
        public string Path = "";
        /// <summary>
        /// Frames and States run in parallel and hold at most one entry per frame index, because a
        /// second state in the same frame replaces the first.
        /// </summary>
        public readonly List<int>           Frames = new List<int>();
        public readonly List<AudioSrcState> States = new List<AudioSrcState>();
    }

    /// <summary>
    /// What the player is seeing — the view effects on the local camera.
    /// </summary>
    internal struct ViewState
    {
        public float Lens, Saturation, VmFov;

        /// <summary>
        /// Lens and Saturation tolerate 0.05 and VmFov 0.01, so small jitter does not add a new
        /// entry to the timeline.
        /// </summary>
        public bool SameAs(in ViewState o)
            => Mathf.Abs(Lens - o.Lens) < 0.05f
            && Mathf.Abs(Saturation - o.Saturation) < 0.05f
            && Mathf.Abs(VmFov - o.VmFov) < 0.01f;
    }

    /// <summary>One Animator's layers and parameters.</summary>
    internal sealed class AnimState
    {
        public bool Enabled;
        public AnimLayer[] Layers;
        public float[] Params;
    }

    /// <summary>
    /// One object in one frame.
    /// </summary>
    internal sealed class ObjState
    {
        /// <summary>
        /// Object index, already resolved by the reader; states for objects not alive at read time
        /// are dropped, so this is never negative.
        /// </summary>
        public int Obj;
        public bool Active;
        public Vector3 Pos;
        public Quaternion Rot;
        public Vector3 Scale;
        public Vector3[]    ChildPos;
        public Quaternion[] ChildRot;
        public AnimState[] Anims;

        // Present only when HasPlayer.
        public bool HasPlayer;
        public bool GraphicsActive;
        public Vector3 PovPos;
        public Quaternion PovRot;
        /// <summary>
        /// Object indices of held objects, -1 when nothing is held or the held ID is not alive.
        /// </summary>
        public int HeldRight = -1, HeldLeft = -1;
        public bool VmActive;
        public Vector3[] VmPos;
        public Quaternion[] VmRot;
        public Quaternion[] BoneRot;
        /// <summary>
        /// Filled only for bones flagged as roots; the others keep a zero vector.
        /// </summary>
        public Vector3[]    BonePos;
    }

    internal sealed class Frame
    {
        public float T;
        public Vector3 CamPos;
        public Quaternion CamRot;
        public float CamFov;
        public ObjState[] Objects;
    }

    /// <summary>One RPC.  Arguments that refer to a networked object are stored as
    /// those objects and resolved against the scene at replay time.</summary>
    internal sealed class ReplayEvent
    {
        public float T;
        /// <summary>
        /// Object index, or -1 when the RPC's object was not alive when the record was read.
        /// </summary>
        public int Obj;
        public string ChildPath;        // set when the behaviour lives on a child object
        public string ComponentType;
        public string Method;
        public object[] Args;

        /// <summary>
        /// Sounds this RPC produced.
        /// </summary>
        public List<SoundEvent> Sounds;
    }

    internal sealed class ArgObjRef   { public int Obj; public string Path; }
    internal sealed class ArgSceneRef { public string Path; }

    internal sealed class Marker
    {
        public float T;
        public string Label = "";
        public bool Auto;
    }

    /// <summary>
    /// One HUD element the replay's UI draws, with its timeline of states keyed by frame index.
    /// </summary>
    internal sealed class UiElementInfo
    {
        public int     Id;
        public byte    Anchor;
        public string  Path;
        public UiKind  Kind;
        /// <summary>
        /// The image and text layout fields below are read only when this is set, and only from
        /// version 5 on.
        /// </summary>
        public bool    Dynamic;
        public byte    ImageType;
        public bool    PreserveAspect;
        public string  Font;
        public float   FontSize;
        public int     Alignment;
        public int     FontStyle;
        public readonly List<int>     Frames = new List<int>();
        public readonly List<UiState> States = new List<UiState>();
    }

    internal sealed class ReplayData
    {
        public ReplayHeader Header;
        public float        Duration;
        /// <summary>
        /// Set when the file ended or broke before the footer; Duration then comes from the last
        /// frame's time.
        /// </summary>
        public bool         Truncated;

        // HUD: one definition, one value per frame where it differs — same shape as audio and view.
        public readonly Dictionary<int, UiElementInfo> Ui = new Dictionary<int, UiElementInfo>();
        /// <summary>
        /// Keyed by string id and filled from their own record, apart from the element definitions.
        /// </summary>
        public readonly Dictionary<int, string>        UiStrings = new Dictionary<int, string>();

        public readonly List<ObjectInfo>  Objects = new List<ObjectInfo>();
        public readonly List<Frame>       Frames  = new List<Frame>();
        public readonly List<ReplayEvent> Events  = new List<ReplayEvent>();
        public readonly List<Marker>      Markers = new List<Marker>();

        /// <summary>Every recorded sound, in the order read.</summary>
        public readonly List<SoundEvent>  Sounds  = new List<SoundEvent>();

        public readonly Dictionary<int, AudioSrcInfo> AudioSources = new Dictionary<int, AudioSrcInfo>();

        /// <summary>The view-effect timeline — see <see cref="ViewState"/>.</summary>
        public readonly List<int>       ViewFrames = new List<int>();
        public readonly List<ViewState> ViewStates = new List<ViewState>();
    }
}
