/*
 * Sets up the mod when BepInEx loads it. Awake binds every setting into static ConfigEntry fields
 * that the other components read, then makes sure the replay folder exists. It then installs each
 * Harmony hook in its own guarded call and creates one persistent host object carrying the
 * Recorder, ReplayPlayer, ReplayBrowser and DebugDump components. The order matters: Log must be
 * set before anything can report an error, ReplayFolder must be bound before EnsureReplayFolder
 * reads it, and the folder and hooks are ready before the components are added. Small static
 * helpers choose a default folder outside OneDrive and match names against comma-separated lists.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Streplay
{
    // =====================================================================
    //  Plugin
    // =====================================================================

    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the BepInEx plugin id and the Harmony instance id. BepInEx also names the
        /// config file after it, so changing it starts users on a fresh config.
        /// </summary>
        public const string Guid = "selvevel.streplay";
        /// <summary>
        /// Besides display, this names the replay folder under the default parent and under the
        /// LocalApplicationData fallback.
        /// </summary>
        public const string Name = "STREPLAY";
        public const string Version = "1.1.2";

        /// <summary>
        /// Null until Awake runs; other classes log through it, so it has to be assigned before any
        /// TryPatch call.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // ---- config ----
        internal static ConfigEntry<string> ReplayFolder, NonMapScenes;
        /// <summary>
        /// All config entries are static and stay null until Awake binds them, so other components
        /// must not read them earlier.
        /// </summary>
        internal static ConfigEntry<bool> RecordEnabled, ShowRecIndicator, AutoMarkKills, AutoMarkDeaths, ReplayEffects, ReplaySounds, PlayerOutlines;
        internal static ConfigEntry<KeyboardShortcut> RecordToggleKey, MarkerKey, BrowserKey, DumpKey;
        /// <summary>
        /// Entries bound with an AcceptableValueRange are clamped by BepInEx. MarkerPreroll,
        /// FreeCamSpeed, MouseSensitivity and DefaultFov have no range.
        /// </summary>
        internal static ConfigEntry<float> MaxFolderSizeGB, SampleRate, HighlightChain, HighlightPreroll, HighlightPostroll,
            MarkerPreroll, MarkerKillGrace, FreeCamSpeed, MouseSensitivity, DefaultFov;
        internal static ConfigEntry<string> HighlightWeaponWeights;
        internal static ConfigEntry<string> EffectAllowlist, SeekRestoreEffects, EffectDenylist, IgnoredSoundClips, KeepEnabledScripts;
        internal static ConfigEntry<ViewmodelStyle> Viewmodel;

        // render export
        internal static ConfigEntry<int> RenderWidth, RenderHeight, RenderFps, RenderSubFrames, RenderCrf, RenderMaxSubFrames,
            RenderSubFramesPerUpdate;
        internal static ConfigEntry<bool> RenderMotionBlur, RenderAudio, RenderMuteSoundPass, SlowMoKills, RenderAdaptiveSubFrames;
        internal static ConfigEntry<BlurWeighting> RenderBlurWeighting;
        internal static ConfigEntry<RenderFormat> RenderFormatSetting;
        internal static ConfigEntry<string> RenderFolder, FfmpegPath;
        internal static ConfigEntry<float> RenderShutter, SlowMoSpeed, SlowMoHold, SlowMoEase;
        // HUD parts
        internal static ConfigEntry<bool>[] HudShow;

        // ---- runtime root ----
        internal static GameObject Host;

        // ==================== setup ====================

        void Awake()
        {
            // Set first so anything created later in Awake can reach the plugin instance.
            Instance = this;
            Log = Logger;

            // For example, this gives Documents\STREPLAY, or UserProfile\STREPLAY when Documents
            // lies inside a OneDrive folder.
            string defaultFolder = Path.Combine(DefaultParent(), Name);

            // Bind returns the value saved in the config file when one exists, so this default
            // only applies on the first run. EnsureReplayFolder may then replace the value with a
            // normalised or fallback path.
            ReplayFolder = Config.Bind("General", "ReplayFolder", defaultFolder, "Where replays (.strp + .strp.json) are saved.");
            MaxFolderSizeGB = Config.Bind("General", "MaxFolderSizeGB", 20f, new ConfigDescription("When the replays in ReplayFolder take more than this, the oldest rounds without any of your markers are deleted after each round (rounds with markers you placed are always kept; renders are never touched). 0 = never delete.", new AcceptableValueRange<float>(0f, 10000f)));
            RecordEnabled = Config.Bind("Recording", "Enabled", true, "Record every round you play or spectate. ToggleKey flips this in game.");
            RecordToggleKey = Config.Bind("Recording", "ToggleKey", new KeyboardShortcut(KeyCode.F9), "Turn recording on or off (the Enabled setting). Turning it off mid-round saves what was recorded so far; turning it on starts from that moment.");
            // Clamped to 10–144 snapshots per second.
            SampleRate = Config.Bind("Recording", "SampleRate", 60f, new ConfigDescription("Snapshots per second. Higher = smoother slow-mo, bigger files. At most one per rendered frame: at 80 fps, 120 records 80.", new AcceptableValueRange<float>(10f, 144f)));
            ShowRecIndicator = Config.Bind("Recording", "ShowRecIndicator", true, "Show a small REC dot while recording.");
            MarkerKey = Config.Bind("Recording", "MarkerKey", new KeyboardShortcut(KeyCode.F8), "Drop a marker on the current moment.");
            AutoMarkKills = Config.Bind("Recording", "AutoMarkKills", true, "Automatically drop a marker when you get a kill.");
            AutoMarkDeaths = Config.Bind("Recording", "AutoMarkDeaths", true, "Automatically drop a marker when you die.");
            MarkerKillGrace = Config.Bind("Recording", "MarkerKillGrace", 8f, new ConfigDescription("Seconds after a kill during which the marker key flags that kill (even if the next take has started) instead of the current moment. 0 = off.", new AcceptableValueRange<float>(0f, 30f)));
            // Stored as one raw comma-separated string; splitting is left to the code that reads
            // it.
            NonMapScenes = Config.Bind("Recording", "NonMapScenes", "MainMenu,EmptyScene,VictoryScene,LoadingScene", "Scenes that are never recorded (comma separated).");
            IgnoredSoundClips = Config.Bind("Recording", "IgnoredSoundClips", "VOICE", "Sounds whose clip name contains any of these are not recorded (comma separated). VOICE is the proximity voice chat.");
            HighlightWeaponWeights = Config.Bind("Highlights", "WeaponWeights", "Bayshore=0.5",
                "Score multipliers per weapon, comma separated (Weapon=factor). Below 1 pushes a weapon's kills down the list, above 1 up. The default tones down the Bayshore, whose launch makes airborne long-range no-scopes routine. Weapons named here also don't get the airborne / movement-speed bonus when the factor is below 1.");
            HighlightChain = Config.Bind("Highlights", "MultiKillWindow", 4f, new ConfigDescription("Kills at most this many seconds apart count as one multi-kill highlight.", new AcceptableValueRange<float>(0.5f, 15f)));
            HighlightPreroll = Config.Bind("Highlights", "ClipBefore", 3f, new ConfigDescription("Seconds of lead-in before the first kill of a highlight clip.", new AcceptableValueRange<float>(0f, 20f)));
            HighlightPostroll = Config.Bind("Highlights", "ClipAfter", 2f, new ConfigDescription("Seconds after the last kill of a highlight clip.", new AcceptableValueRange<float>(0f, 20f)));
            BrowserKey = Config.Bind("Playback", "BrowserKey", new KeyboardShortcut(KeyCode.F10), "Open the replay browser (main menu only).");
            MarkerPreroll = Config.Bind("Playback", "MarkerPreroll", 5f, "Seconds before a marker to start playback when jumping to it.");
            ReplayEffects = Config.Bind("Playback", "ReplayEffects", true, "Re-play recorded effects (muzzle flashes, tracers, impacts, explosions, ragdolls).");
            ReplaySounds = Config.Bind("Playback", "ReplaySounds", true, "Re-play recorded sounds that don't come from effect RPCs (hit dings, your own jump/landing/slide, menu and HUD sounds).");
            EffectAllowlist = Config.Bind("Playback", "EffectAllowlist", "FX,Effect,Sound,Sfx,SFX,Clip,Trail,Explosion,Explode,BreakGlass,Impact,Blood,Muzzle,Beam,Spark", "RPCs whose name contains any of these are re-played during playback (comma separated).");
            // Each item is a name with an optional ":seconds" suffix; SpawnVFX:20 carries a 20
            // second age while ExplodeForAll has none.
            SeekRestoreEffects = Config.Bind("Playback", "SeekRestoreEffects", "ExplodeForAll,SpawnVFX:20", "Effect RPCs whose results stay in the world (ragdolls, bullet holes). After a seek they're rebuilt as they'd be at that moment. Name[:max age in seconds], comma separated.");
            EffectDenylist = Config.Bind("Playback", "EffectDenylist", "Despawn,ReturnMenu,Kill,Score,Round,Scene,Server", "RPCs whose name contains any of these are never re-played, even if allowlisted (comma separated).");
            KeepEnabledScripts = Config.Bind("Playback", "KeepEnabledScripts", "", "Game script type names to leave running in the replay map (comma separated). Everything else from the game's code is paused.");
            FreeCamSpeed = Config.Bind("Playback", "FreeCamSpeed", 8f, "Free camera base speed (units/second).");
            MouseSensitivity = Config.Bind("Playback", "MouseSensitivity", 2f, "Free camera mouse sensitivity.");
            DefaultFov = Config.Bind("Playback", "DefaultFov", 90f, "Free camera starting field of view.");
            PlayerOutlines = Config.Bind("Playback", "PlayerOutlines", false, "Draw outlines around players in replays and renders, like the game's outline setting (with your outline colours and width). You get the team colour, everyone else the enemy colour.");
            Viewmodel = Config.Bind("Playback", "Viewmodel", ViewmodelStyle.Default, "Your first-person arms and weapon in My view and renders. Default: as the game draws them. Kestrel: with the settings currently set in Kestrel's Minimal Viewmodels Reborn (offset, FOV, mirrored, hidden arms or weapon); without that mod installed this is the same as Default.");

            // render export
            RenderWidth = Config.Bind("Render", "Width", 1920, new ConfigDescription("Output width in pixels (independent of the game window).", new AcceptableValueRange<int>(16, 8192)));
            RenderHeight = Config.Bind("Render", "Height", 1080, new ConfigDescription("Output height in pixels.", new AcceptableValueRange<int>(16, 8192)));
            // Clamped to 1–1000. Together with SubFrames and MaxSubFrames this sets how much
            // drawing each second of video costs.
            RenderFps = Config.Bind("Render", "Fps", 60, new ConfigDescription("Output frames per second of video.", new AcceptableValueRange<int>(1, 1000)));
            RenderMotionBlur = Config.Bind("Render", "MotionBlur", true, "Film-style motion blur: each output frame is the average of several sub-frames spread over the shutter.");
            RenderSubFrames = Config.Bind("Render", "SubFrames", 16, new ConfigDescription("Sub-frames averaged per output frame when motion blur is on. More = smoother blur, slower render.", new AcceptableValueRange<int>(2, 256)));
            RenderShutter = Config.Bind("Render", "ShutterAngle", 360f, new ConfigDescription("Shutter angle in degrees (180 = film look, 360 = blur across the whole frame).", new AcceptableValueRange<float>(1f, 360f)));
            RenderBlurWeighting = Config.Bind("Render", "BlurWeighting", BlurWeighting.Gaussian, "Equal: every sub-frame counts the same (a film camera, hard-edged streaks). Gaussian: the copies fade in and out towards the ends of the shutter, the smooth frame-blended look of HLAE, RSMB or blur (use it with a 360 degree shutter).");
            RenderAdaptiveSubFrames = Config.Bind("Render", "AdaptiveSubFrames", true, "With motion blur on, frames where the camera moves fast (flicks) get extra sub-frames so the blur is a smooth smear instead of separate copies of the image. SubFrames is then the minimum.");
            RenderSubFramesPerUpdate = Config.Bind("Render", "SubFramesPerUpdate", 4, new ConfigDescription("Motion blur sub-frames drawn per game frame. Above 1, the extra ones re-pose the replay and redraw the cameras without a whole engine frame (much faster); particles and physics then step once per game frame instead of every sub-frame. 1 = the old way.", new AcceptableValueRange<int>(1, 32)));
            // Upper bound used when AdaptiveSubFrames raises the per-frame count above SubFrames.
            RenderMaxSubFrames = Config.Bind("Render", "MaxSubFrames", 128, new ConfigDescription("Most sub-frames a single frame can get with AdaptiveSubFrames.", new AcceptableValueRange<int>(2, 512)));
            RenderFormatSetting = Config.Bind("Render", "Format", RenderFormat.H264, "H264 / H265 (.mp4, high bitrate), ProRes4444 (.mov) or PngSequence. Video formats need ffmpeg; without it PNG frames are written.");
            RenderCrf = Config.Bind("Render", "Crf", 14, new ConfigDescription("H.264/H.265 quality (constant rate factor; lower = better and bigger, 0 = lossless).", new AcceptableValueRange<int>(0, 51)));
            RenderAudio = Config.Bind("Render", "Audio", true, "Write the replay's sound for the rendered range (audio.wav next to PNG frames, muxed into video files).");
            RenderMuteSoundPass = Config.Bind("Render", "MuteSoundPass", true, "Silence the speakers while a render records the sound in real time (it's still recorded).");
            RenderFolder = Config.Bind("Render", "OutputFolder", "", "Where renders are written. Empty = <ReplayFolder>\\renders.");
            SlowMoKills = Config.Bind("Render", "SlowMoKills", false, "Ease into slow motion around each of your kills in the rendered range (and back out). The clip gets longer by the slowed part.");
            SlowMoSpeed = Config.Bind("Render", "SlowMoSpeed", 0.3f, new ConfigDescription("Playback speed at the kill when SlowMoKills is on (relative to the render speed).", new AcceptableValueRange<float>(0.05f, 1f)));
            SlowMoHold = Config.Bind("Render", "SlowMoHold", 0.6f, new ConfigDescription("Replay seconds around the kill that stay fully slowed.", new AcceptableValueRange<float>(0f, 5f)));
            SlowMoEase = Config.Bind("Render", "SlowMoEase", 0.35f, new ConfigDescription("Replay seconds spent easing into and out of the slow motion.", new AcceptableValueRange<float>(0.05f, 3f)));
            // which HUD parts (kill feed, panels, menus, dialogs, chat, login) to show in my view / renders
            HudShow = new ConfigEntry<bool>[HudReplay.Parts.Length];
            // One entry per HudReplay.Parts item at the same index, so HudShow[i] pairs with
            // Parts[i]. Item1 forms the key ("Show" + Item1) and picks the default through
            // PartDefault; Item2 only feeds the description. Renaming an Item1 changes the key,
            // and the saved choice is lost.
            for (int i = 0; i < HudReplay.Parts.Length; i++)
                HudShow[i] = Config.Bind("HUD", "Show" + HudReplay.Parts[i].Item1, HudReplay.PartDefault(HudReplay.Parts[i].Item1),
                    "Show the game's " + HudReplay.Parts[i].Item2.ToLowerInvariant() + " in My view and in renders.");
            // Still filed under the Render section, even though it is bound after the HUD loop.
            FfmpegPath = Config.Bind("Render", "FfmpegPath", "", "ffmpeg.exe (or the folder containing it). Empty = look in <ReplayFolder>\\ffmpeg, the BepInEx plugin folders (an ffmpeg package), then PATH.");
            DumpKey = Config.Bind("Debug", "DumpKey", new KeyboardShortcut(KeyCode.F11), "Write a diagnostic dump (the scene and every networked object) to the replay folder, to attach to bug reports.");

            // Runs after ReplayFolder is bound and before the host components exist, so they start
            // with a folder that exists or a fallback path.
            EnsureReplayFolder();

            // One Harmony instance, identified by Guid, is shared by every patch below.
            var harmony = new Harmony(Guid);

            // Optional integrations (independent patches, each one fails on its own if its method moved).
            TryPatch("effect capture", () => RpcCapture.Install(harmony));
            // Each hook gets its own TryPatch, so a throw in one (say, kill detection) is logged
            // and the rest still install.
            TryPatch("sound capture", () => AudioCapture.Install(harmony));
            TryPatch("pause menu suspension", () => harmony.PatchAll(typeof(GameSuspend)));
            TryPatch("kill detection", () => KillHook.Apply(harmony));
            TryPatch("replay log noise filter", () => harmony.PatchAll(typeof(ReplayNoise)));

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // Together with DontDestroyOnLoad it keeps the components alive across map changes, so
            // one set of them serves the whole session.
            Host = new GameObject("Streplay") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(Host);
            // Added only after the folder check and the patches, so these components start with
            // everything Awake prepares already in place.
            Host.AddComponent<Recorder>();
            Host.AddComponent<ReplayPlayer>();
            Host.AddComponent<ReplayBrowser>();
            Host.AddComponent<DebugDump>();
            Log.LogInfo($"{Name} {Version} loaded. Replays: {ReplayFolder.Value}");
        }

        /// <summary>
        /// Runs one install step and catches any exception it throws, logging the message and
        /// returning normally. A failed hook just turns that feature off instead of stopping Awake.
        /// </summary>
        static void TryPatch(string what, Action patch)
        {
            try { patch(); }
            catch (Exception e) { Log.LogError("Could not hook " + what + " (a game update?); that part of STREPLAY is off: " + e.Message); }
        }

        // default replay folder parent: Documents if that's not under OneDrive, else the user profile
        // (Documents is usually redirected to OneDrive, which locks files being written and syncs them to the cloud during upload)
        static string DefaultParent()
        {
            // Reads the Documents path once; if InOneDrive reports it lies under a OneDrive root,
            // the user profile folder is used instead.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return InOneDrive(docs) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : docs;
        }

        /// <summary>
        /// Reports whether path lies under any of the three OneDrive environment roots. Unset or
        /// empty variables are skipped, and any exception results in false.
        /// </summary>
        internal static bool InOneDrive(string path)
        {
            try
            {
                string[] vars = { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" };
                foreach (string v in vars)
                {
                    string od = Environment.GetEnvironmentVariable(v);
                    // A backslash is added to both sides so that only whole folder names match.
                    // With OneDrive = C:\U\OneDrive, the path C:\U\OneDrive\Documents matches, and
                    // so does C:\U\OneDrive itself. C:\U\OneDriveBackup does not, because
                    // "C:\U\OneDriveBackup\" does not start with "C:\U\OneDrive\". TrimEnd stops a
                    // root ending in "\" from becoming "\\". The comparison ignores case.
                    if (!string.IsNullOrEmpty(od) && (path + "\\").StartsWith(od.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            return false;
        }

        // --- make sure the replay folder exists, falling back to a local folder when it can't be used ---
        static void EnsureReplayFolder()
        {
            // A null value becomes empty. Spaces and surrounding quotes, as left by pasting a
            // quoted path, are removed; " \"D:\\R\" " becomes D:\R.
            string path = (ReplayFolder.Value ?? "").Trim().Trim('"');
            try
            {
                // Treats an empty path as a failure so it goes through the same fallback as an
                // invalid one.
                if (path.Length == 0) throw new ArgumentException("empty path");
                // A relative value is resolved against the current working directory, so "replays"
                // turns into an absolute path.
                path = Path.GetFullPath(path);      // throws on invalid characters etc.
                // Does nothing if the folder already exists; it fails for paths that cannot be
                // created, such as a missing drive.
                Directory.CreateDirectory(path);
                // Writes the cleaned, absolute path back so other code and the config file see it.
                // This only happens when the path changed, so an already-correct value is left as
                // it is.
                if (path != ReplayFolder.Value) ReplayFolder.Value = path;
            }
            catch (Exception e)
            {
                // The fallback is LocalApplicationData\STREPLAY, which does not depend on the
                // user's setting.
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Name);
                Log.LogError($"Can't use the replay folder '{path}' ({e.Message}). Using {fallback} instead; change General.ReplayFolder to fix it.");
                // If the fallback also fails, ReplayFolder keeps the unusable value and only the
                // error is logged.
                try { Directory.CreateDirectory(fallback); ReplayFolder.Value = fallback; }
                catch (Exception e2) { Log.LogError($"Can't create {fallback} either: {e2.Message}. Recording will fail."); }
            }
        }

        /// <summary>
        /// Returns true when s contains any trimmed item of the comma-separated csv, compared
        /// ordinally and case-sensitively. For example, s = "SpawnVFX" with csv "FX,Effect" returns
        /// true, while "spawnvfx" returns false. A null or empty csv returns false.
        /// </summary>
        internal static bool ContainsAny(string s, string csv)
        {
            if (string.IsNullOrEmpty(csv)) return false;
            foreach (string raw in csv.Split(','))
            {
                string t = raw.Trim();
                // Blank items such as the gap in "A,,B" are skipped. IndexOf("") returns 0 for any
                // string, so without this check every name would match.
                if (t.Length > 0 && s.IndexOf(t, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }
}
