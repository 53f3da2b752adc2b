// Stand-in for the game's content: the player, client, gun, hat and kill feed prefabs, and the scenes (main menu, victory, maps).
using System;
using System.Collections.Generic;
using FishNet.Component.Transforming;
using FishNet.Managing;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>Builds the prefabs once and the scenes on every load.</summary>
internal static class Build
{
    /// <summary>Spawn points per map (as in World.Maps): the first player takes the first point.</summary>
    private static readonly Vector3[][] Spawns =
    {
        new[] { new Vector3(0f, 0f, 0f), new Vector3(12f, 0f, 8f), new Vector3(-10f, 0f, 14f), new Vector3(6f, 0f, -12f) },
        new[] { new Vector3(0f, 0f, -5f), new Vector3(8f, 0f, 20f), new Vector3(-14f, 0f, 6f), new Vector3(20f, 0f, -2f) },
    };
    internal static NetworkObject PlayerPrefab, ClientPrefab;
    internal static readonly Dictionary<string, NetworkObject> Guns = new();
    private static GameObject _line;
    private static Material[] _mats, _armMats;
    private static GameObject[] _cigs, _hats;
    private static readonly Dictionary<string, AudioClip> Clips = new();
    /// <summary>The kill feed's parent in the HUD that lives across scenes.</summary>
    internal static Transform Feed;

    internal static AudioClip Clip(string name)
    {
        if (!Clips.TryGetValue(name, out var c)) Clips[name] = c = Sounds.Clip(name, 1f);
        return c;
    }

    internal static Vector3 SpawnPoint(int i) => Spawns[Math.Max(0, Array.IndexOf(GameStandIn.World.Maps, SceneManager.GetActiveScene().name))][i % 4];

    // ---------------------------------------------------------------- prefabs

    internal static void Prefabs()
    {
        _mats = new[] { Mat("Suit_Black"), Mat("Suit_Red"), Mat("Suit_Blue") };
        _armMats = new[] { Mat("Arms_Black"), Mat("Arms_Red"), Mat("Arms_Blue") };
        _hats = new[] { Wearable("Cowboy", true), Wearable("Beanie", true), Wearable("Crown", true) };
        _cigs = new[] { Wearable("Cigarette", false), Wearable("Cigar", false) };
        _line = LinePrefab();
        // the game's sounds are loaded with it (host-named sounds are made when first played)
        Clip("explode");
        Clip("kill_confirm");
        PlayerPrefab = PlayerPrefabBuild();
        var client = Assets.NewPrefab("ClientInstance");
        ClientPrefab = client.AddComponent<NetworkObject>();
        client.AddComponent<ClientInstance>();
        NetworkManager.Register(ClientPrefab);
        GunPrefab<Bayshore>();
        GunPrefab<Revolver>();
        GunPrefab<Shotgun>();
    }

    private static Material Mat(string name) => new() { name = name };

    private static GameObject Wearable(string name, bool hat)
    {
        var go = Assets.NewPrefab(name);
        Mesh(go, hat ? new Vector3(0.35f, 0.2f, 0.35f) : new Vector3(0.02f, 0.02f, 0.1f));
        if (hat) go.AddComponent<Rigidbody>().isKinematic = true;
        return go;
    }

    /// <summary>A kill feed line: a text under a plain root, shown for 8 s.</summary>
    private static GameObject LinePrefab()
    {
        var go = Assets.NewPrefab("LogPrefab");
        go.AddComponent<MatchChatLine>();
        go.AddComponent<Lifetime>().Seconds = 8f;
        var t = Text(Ui("Text", go.transform, new Vector2(0f, 0f), new Vector2(520f, 32f)), "", 22f);
        t.margin = new Vector4(12f, 0f, 12f, 0f);
        return go;
    }

    private static void GunPrefab<T>() where T : Gun
    {
        var go = Assets.NewPrefab(typeof(T).Name);
        var nob = go.AddComponent<NetworkObject>();
        go.AddComponent<NetworkTransform>();
        go.AddComponent<T>();
        go.AddComponent<AudioSource>().spatialBlend = 1f;
        Mesh(Child("Mesh", go.transform, new Vector3(0f, 0f, 0.15f)), new Vector3(0.08f, 0.15f, 0.6f));
        Child("Muzzle", go.transform, new Vector3(0f, 0.05f, 0.45f));
        NetworkManager.Register(nob);
        Guns[typeof(T).Name] = nob;
        Clip(typeof(T).Name.ToLowerInvariant() + "_shot");
    }

    /// <summary>The player: camera with arms and a viewmodel camera, a rigged body, hand points and its own HUD.</summary>
    private static NetworkObject PlayerPrefabBuild()
    {
        var root = Assets.NewPrefab("Player");
        var nob = root.AddComponent<NetworkObject>();
        root.AddComponent<NetworkTransform>();
        var voice = root.AddComponent<AudioSource>();
        voice.spatialBlend = 1f;
        var fpc = root.AddComponent<FirstPersonController>();
        var health = root.AddComponent<PlayerHealth>();
        var setup = root.AddComponent<PlayerSetup>();
        var pickup = root.AddComponent<PlayerPickup>();
        root.AddComponent<PlayerValues>();

        // camera, viewmodel camera and arms (layer 8)
        var camGo = Child("Camera", root.transform, new Vector3(0f, 1.6f, 0f));
        var cam = camGo.AddComponent<Camera>();
        cam.fieldOfView = 90f;
        cam.nearClipPlane = 0.05f;
        var profile = new PostProcessProfile { name = "PlayerProfile" };
        fpc.lensDistortion = profile.AddSettings<LensDistortion>();
        fpc.colorGrading = profile.AddSettings<ColorGrading>();
        profile.AddSettings<MotionBlur>();
        var volume = camGo.AddComponent<PostProcessVolume>();
        volume.isGlobal = true;
        volume.sharedProfile = profile;
        var layer = camGo.AddComponent<PostProcessLayer>();
        layer.volumeTrigger = camGo.transform;
        layer.volumeLayer = new LayerMask { value = 1 };
        var vm = Child("ViewmodelCamera", camGo.transform, Vector3.zero).AddComponent<Camera>();
        vm.cullingMask = 1 << 8;
        vm.clearFlags = CameraClearFlags.Depth;
        vm.depth = 1f;
        vm.nearClipPlane = 0.01f;
        var arms = Child("Arms", camGo.transform, new Vector3(0.2f, -0.3f, 0.4f), 8);
        var armsMesh = Child("ArmsMesh", arms.transform, Vector3.zero, 8);
        var armsHand = Child("Hand", arms.transform, new Vector3(0f, 0f, 0.3f), 8);
        Mesh(armsMesh, new Vector3(0.15f, 0.15f, 0.5f)).bones = new[] { arms.transform, armsHand.transform };

        // body: animator, armature, meshes
        var gfx = Child("Graphics", root.transform, Vector3.zero);
        var anim = gfx.AddComponent<Animator>();
        Animators.Setup(anim, ("Speed", AnimatorControllerParameterType.Float), ("Grounded", AnimatorControllerParameterType.Bool),
            ("Slide", AnimatorControllerParameterType.Bool));
        var hips = Child("Hips", Child("Armature", gfx.transform, Vector3.zero).transform, new Vector3(0f, 1f, 0f)).transform;
        var spine = Child("Spine", hips, new Vector3(0f, 0.3f, 0f)).transform;
        spine.gameObject.AddComponent<NetworkTransform>();
        var head = Child("Head", spine, new Vector3(0f, 0.5f, 0f)).transform;
        var hatPos = Child("HatPosition", head, new Vector3(0f, 0.15f, 0f)).transform;
        var armR = Child("ArmR", spine, new Vector3(0.3f, 0.3f, 0f)).transform;
        var handR = Child("HandR", armR, new Vector3(0f, -0.45f, 0.2f)).transform;
        var armL = Child("ArmL", spine, new Vector3(-0.3f, 0.3f, 0f)).transform;
        var handL = Child("HandL", armL, new Vector3(0f, -0.45f, 0.2f)).transform;
        var legL = Child("LegL", hips, new Vector3(-0.15f, -0.1f, 0f)).transform;
        var legR = Child("LegR", hips, new Vector3(0.15f, -0.1f, 0f)).transform;
        var bones = new[] { hips, spine, head, armR, handR, armL, handL, legL, legR };
        GameObject Part(string name, Vector3 at, Vector3 size)
        {
            var go = Child(name, gfx.transform, at);
            Mesh(go, size).bones = bones;
            return go;
        }
        var torso = Part("Torso", new Vector3(0f, 1.35f, 0f), new Vector3(0.6f, 0.7f, 0.3f));
        var legLeft = Part("LegLeft", new Vector3(-0.15f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.2f));
        var legRight = Part("LegRight", new Vector3(0.15f, 0.5f, 0f), new Vector3(0.2f, 1f, 0.2f));
        var headMesh = Part("HeadMesh", new Vector3(0f, 1.8f, 0f), new Vector3(0.3f, 0.3f, 0.3f));

        // hand points for items held in the world
        var online = Child("OnlinePositions", root.transform, Vector3.zero);
        foreach (var (name, hand) in new[] { ("ItemRight", handR), ("ItemLeft", handL) })
        {
            var p = Child(name, online.transform, Vector3.zero);
            p.AddComponent<ItemPosition>();
            p.AddComponent<SetItemPosition>().reference = hand.gameObject;
        }

        // the owner's HUD
        var hud = Ui("---USER INTERFACE---", root.transform, Vector2.zero, new Vector2(1920f, 1080f));
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Ui("Crosshair", hud.transform, Vector2.zero, new Vector2(24f, 24f)).AddComponent<Image>();
        var display = Ui("HealthDisplay", hud.transform, new Vector2(-760f, -470f), new Vector2(300f, 120f));
        health.healthText = Text(Ui("text", display.transform, Vector2.zero, new Vector2(300f, 40f)), "Health: 100", 32f);
        Text(Ui("fps", display.transform, new Vector2(0f, 40f), new Vector2(300f, 24f)), "60 fps", 18f);
        Text(Ui("ping", display.transform, new Vector2(0f, 64f), new Vector2(300f, 24f)), "12 ms", 18f);
        fpc.speedText = Text(Ui("Speedometer", hud.transform, new Vector2(0f, -470f), new Vector2(300f, 40f)), "Speed: 0.0", 28f);

        fpc.playerCamera = cam;
        fpc.animator = anim;
        fpc.torso = torso;
        fpc.legLeft = legLeft;
        fpc.legRight = legRight;
        fpc.spine = spine;
        health.graphics = gfx;
        setup.meshesToChange = new[] { torso, legLeft, legRight };
        setup.fpArmsSuits = new[] { armsMesh };
        setup.hatToWearPosition = hatPos;
        setup.cameras = new[] { cam, vm };
        setup.componentsToDisableForEnemy = new Behaviour[] { cam, vm };
        setup.gameObjectToDisableForEnemy = new[] { hud, arms };
        setup.graphics = gfx;
        setup.gameObjectsToDisableForMe = new[] { torso, legLeft, legRight, headMesh };
        setup.lowMask = new LayerMask { value = 1 << 9 };
        setup.highMask = new LayerMask { value = ~(1 << 8) };
        setup.fpArms = new[] { armsMesh };
        pickup.fpArms = arms.transform;
        pickup.pickupPositionOnline = new[] { handR, handL };
        pickup.OnlinePositions = online;
        NetworkManager.Register(nob);
        return nob;
    }

    // ---------------------------------------------------------------- scenes

    /// <summary>What lives across scenes, made with the first scene: network manager, lobby, sounds, the HUD with pause menu and kill feed.</summary>
    private static void Globals()
    {
        if (NetworkManager.Instance != null) return;
        Keep(new GameObject("NetworkManager")).AddComponent<NetworkManager>();
        Keep(new GameObject("SteamLobby")).AddComponent<SteamLobby>();
        var sounds = Keep(new GameObject("SoundManager"));
        sounds.AddComponent<AudioSource>();
        sounds.AddComponent<SoundManager>();

        var ui = Keep(Ui("UI", null, Vector2.zero, new Vector2(1920f, 1080f)));
        ui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var pm = ui.AddComponent<PauseManager>();
        pm.pauseMenu = Ui("PauseMenu", ui.transform, Vector2.zero, new Vector2(600f, 500f));
        pm.firstInterface = Ui("FirstInterface", pm.pauseMenu.transform, Vector2.zero, new Vector2(600f, 500f));
        pm.mainMenu = Ui("MainMenu", pm.firstInterface.transform, Vector2.zero, new Vector2(600f, 400f));
        Text(Ui("Resume", pm.mainMenu.transform, new Vector2(0f, 60f), new Vector2(300f, 50f)), "RESUME", 32f);
        Text(Ui("Quit", pm.mainMenu.transform, new Vector2(0f, -60f), new Vector2(300f, 50f)), "MAIN MENU", 32f);
        pm.secondInterface = Ui("SecondInterface", pm.pauseMenu.transform, Vector2.zero, new Vector2(600f, 500f));
        pm.optionsMenu = Ui("Options", pm.secondInterface.transform, Vector2.zero, new Vector2(600f, 400f));
        pm.secondInterface.SetActive(false);
        pm.pauseMenu.SetActive(false);
        var voice = Ui("VoiceChat", ui.transform, new Vector2(-800f, 300f), new Vector2(260f, 40f));
        voice.AddComponent<VoiceChatUI>();
        pm.voiceChatText = Text(Ui("text", voice.transform, Vector2.zero, new Vector2(260f, 40f)), "", 18f).gameObject;
        Feed = Ui("LogsPosition", ui.transform, new Vector2(640f, 380f), new Vector2(560f, 300f)).transform;
    }

    internal static void MainMenu()
    {
        Globals();
        MainCamera(Vector3.zero, Quaternion.identity);
        // the lobby name panel, seen by the menu camera
        var slot = new GameObject("lobbyname");
        slot.transform.position = new Vector3(0f, -1.5f, 10f);
        slot.transform.localScale = new Vector3(6.4f, 1.3f, 0.1f);
        slot.AddComponent<Renderer>();
        var canvas = Ui("MenuCanvas", null, Vector2.zero, new Vector2(1920f, 1080f));
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var start = Ui("StartMenu", canvas.transform, Vector2.zero, new Vector2(800f, 600f));
        Text(Ui("Play", start.transform, new Vector2(0f, 100f), new Vector2(400f, 60f)), "PLAY", 40f);
        canvas.AddComponent<MenuController>().startMenu = start;
        new GameObject("EventSystem").AddComponent<EventSystem>();
    }

    internal static void Victory()
    {
        Globals();
        MainCamera(Vector3.zero, Quaternion.identity);
        var canvas = Ui("VictoryCanvas", null, Vector2.zero, new Vector2(1920f, 1080f));
        canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Text(Ui("Title", canvas.transform, new Vector2(0f, 200f), new Vector2(800f, 100f)), "VICTORY", 72f);
    }

    /// <summary>A map: main camera with the kill cam, ground, the session objects and one networked crate.</summary>
    internal static void Map(int index)
    {
        Globals();
        var cam = MainCamera(new Vector3(0f, 12f, -18f), Quaternion.Euler(30f, 0f, 0f));
        cam.fieldOfView = 90f;
        cam.gameObject.AddComponent<KillCam>();
        var ground = new GameObject("Ground");
        ground.transform.localScale = new Vector3(60f, 0.1f, 60f);
        ground.transform.position = new Vector3(0f, -0.05f, 0f);
        ground.AddComponent<Renderer>();
        ulong scene = (ulong)(index + 1) << 32;
        SceneObject("GameManager", scene + 1).AddComponent<ScoreManager>();
        SceneObject("MatchLogs", scene + 2).AddComponent<MatchLogs>().chatLinePrefab = _line;
        var crate = SceneObject("Crate", scene + 3);
        crate.AddComponent<NetworkTransform>();
        crate.transform.position = new Vector3(4f + index * 3f, 0.5f, 6f);
        crate.AddComponent<Renderer>();
        new GameObject("Settings").AddComponent<Settings>();
        var cm = new GameObject("CosmeticsManager").AddComponent<CosmeticsManager>();
        cm.mats = _mats;
        cm.fparmsMats = _armMats;
        cm.cigs = _cigs;
        cm.hats = _hats;
    }

    /// <summary>The cosmetics a player joins with, by player index: suit, hat (every fourth none), cigarette (every third none).</summary>
    internal static (int Mat, GameObject Hat, int Cig) Outfit(int i) => (i % 3, i % 4 < 3 ? _hats[i % 4] : null, i % 3 - 1);

    // ---------------------------------------------------------------- helpers

    private static Camera MainCamera(Vector3 at, Quaternion rot)
    {
        var go = new GameObject("Main Camera");
        go.transform.SetPositionAndRotation(at, rot);
        var cam = go.AddComponent<Camera>();
        cam.tag = "MainCamera";
        cam.depth = -1f;
        go.AddComponent<AudioListener>();
        return cam;
    }

    private static GameObject SceneObject(string name, ulong sceneId)
    {
        var go = new GameObject(name);
        go.AddComponent<NetworkObject>().SceneId = sceneId;
        return go;
    }

    private static GameObject Keep(GameObject go)
    {
        Object.DontDestroyOnLoad(go);
        return go;
    }

    private static GameObject Child(string name, Transform parent, Vector3 at, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    /// <summary>A renderer as big as the object's scale (renderer bounds are a unit cube scaled).</summary>
    private static SkinnedMeshRenderer Mesh(GameObject go, Vector3 size)
    {
        go.transform.localScale = size;
        return go.AddComponent<SkinnedMeshRenderer>();
    }

    private static GameObject Ui(string name, Transform parent, Vector2 at, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent != null) go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.anchoredPosition = at;
        rt.sizeDelta = size;
        return go;
    }

    private static TMP_Text Text(GameObject go, string text, float size)
    {
        var t = go.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        return t;
    }
}
