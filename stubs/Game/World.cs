// Stand-in for playing the game: the host's actions (menus, joining a map with named players, moving, shooting, killing, takes, lobby).
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace GameStandIn;

/// <summary>The game as the host drives it. Actions take effect at once; scene loads apply at the end of the frame.</summary>
public static class World
{
    public static readonly string[] Maps = { "Factory", "Rooftops" };

    private sealed class Player
    {
        public string Name;
        public ClientInstance Client;
        public FirstPersonController Body;
    }
    /// <summary>The players of the match; the first is the local one.</summary>
    private static readonly List<Player> Players = new();

    /// <summary>Registers the scenes and the networked prefabs. Once, after Engine.Boot.</summary>
    public static void Register()
    {
        Build.Prefabs();
        Engine.RegisterScene("MainMenu", Build.MainMenu);
        Engine.RegisterScene("VictoryScene", Build.Victory);
        for (int i = 0; i < Maps.Length; i++)
        {
            int n = i;
            Engine.RegisterScene(Maps[i], () => Build.Map(n));
        }
    }

    /// <summary>Back to the main menu, as the pause menu's button does.</summary>
    public static void Menu()
    {
        Players.Clear();
        if (PauseManager.Instance != null) PauseManager.Instance.Menu();
        else SceneManager.LoadScene("MainMenu");
    }

    /// <summary>Connects, loads the map, and spawns a client and a body per player (the local one first, owned).</summary>
    public static void Join(string map, string local, params string[] others)
    {
        if (Array.IndexOf(Maps, map) < 0) throw new ArgumentException($"No map '{map}' (maps: {string.Join(", ", Maps)})");
        var client = InstanceFinder.ClientManager;
        client.StopConnection();
        Players.Clear();
        client.StartConnection();
        var names = new[] { local }.Concat(others).ToArray();
        void Loaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != map) return;
            SceneManager.sceneLoaded -= Loaded;
            for (int i = 0; i < names.Length; i++)
            {
                var ci = Spawn(Build.ClientPrefab, i == 0, Vector3.zero).GetComponent<ClientInstance>();
                ci.PlayerId = i;
                ci.PlayerSteamID = 76561198000000000UL + (ulong)i;
                ci.PlayerName = names[i];
                Object.DontDestroyOnLoad(ci.gameObject);
                if (i == 0) ClientInstance.Instance = ci;
                Players.Add(new Player { Name = names[i], Client = ci });
            }
            ScoreManager.Instance.TakeIndex = 0;
            SpawnBodies();
        }
        SceneManager.sceneLoaded += Loaded;
        SceneManager.LoadScene(map);
    }

    /// <summary>Disconnects and shows the victory screen.</summary>
    public static void Leave()
    {
        InstanceFinder.ClientManager?.StopConnection();
        Players.Clear();
        // The match's kill feed goes with it.
        for (int i = 0; Build.Feed != null && i < Build.Feed.childCount; i++) Object.Destroy(Build.Feed.GetChild(i).gameObject);
        SceneManager.LoadScene("VictoryScene");
    }

    public static void Walk(string p, Vector3 pos) => Find(p).Body.transform.position = pos;

    public static void Aim(string p, float yaw, float pitch) => Find(p).Body.Look(yaw, pitch);

    /// <summary>Fires the held gun where the player looks: the shot, then the impact 15 m ahead.</summary>
    public static void Shoot(string p)
    {
        var player = Find(p);
        var gun = Held(player);
        if (gun == null) return;
        var eye = player.Body.playerCamera.transform;
        var dir = eye.rotation * Vector3.forward;
        gun.ShootObservers(eye.position, dir);
        gun.SpawnVFX(eye.position + dir * 15f, -dir);
    }

    /// <summary>The killer (given that weapon if it is one) kills the victim: kill effect and count when the killer is local,
    /// the kill feed line, the victim's explosion.</summary>
    public static void Kill(string killer, string victim, string weapon, bool headshot)
    {
        Player k = Find(killer), v = Find(victim);
        var gun = Equip(k, weapon);
        if (k == Players[0])
        {
            if (gun != null) gun.KillShockWave();
            Settings.Instance.IncreaseKillsAmount();
        }
        MatchLogs.Instance.RpcSendChatLineToAllObservers($"{Tag(v)} was {(headshot ? "headshot" : "killed")} with a {weapon} by {Tag(k)}");
        var push = v.Body.transform.position - k.Body.transform.position;
        v.Body.GetComponent<PlayerHealth>().ExplodeForAll(push.normalized * 10f);
    }

    /// <summary>The player's voice source plays a clip (a stand-in clip of that name, 1 s).</summary>
    public static void Sound(string p, string clip) =>
        Find(p).Body.GetComponent<AudioSource>().PlayOneShot(Build.Clip(clip), 1f);

    /// <summary>The next take: everyone respawns with a new body.</summary>
    public static void NextTake()
    {
        foreach (var p in Players)
        {
            var held = Held(p);
            if (held != null) Despawn(held.NetworkObject);
            Despawn(p.Body.GetComponent<NetworkObject>());
        }
        ScoreManager.Instance.TakeIndex++;
        SpawnBodies();
    }

    public static void Win(string p) => MatchLogs.Instance.RpcSendChatLineToAllObservers($"{Tag(Find(p))} won the take");

    public static void Lobby(bool on) => SteamLobby.Instance.inSteamLobby = on;

    public static void QuickMatch(bool on) => SteamLobby.Instance.findingQuickMatchLobby = on;

    private static void SpawnBodies()
    {
        for (int i = 0; i < Players.Count; i++)
        {
            var p = Players[i];
            var at = Build.SpawnPoint(i);
            p.Body = Spawn(Build.PlayerPrefab, i == 0, at).GetComponent<FirstPersonController>();
            p.Body.GetComponent<PlayerValues>().playerClient = p.Client;
            if (i == 0) Settings.Instance.localPlayer = p.Body;
            p.Body.Look(Mathf.Atan2(-at.x, -at.z) * Mathf.Rad2Deg, 0f);
            Equip(p, Build.Guns.Keys.ElementAt(i % Build.Guns.Count));
            var (mat, hat, cig) = Build.Outfit(i);
            p.Body.GetComponent<PlayerSetup>().ChangeDress(mat, hat, cig);
        }
    }

    /// <summary>Puts a gun of that type in the player's hand, unless held already or not a gun.</summary>
    private static Gun Equip(Player p, string weapon)
    {
        var held = Held(p);
        if ((held != null && held.GetType().Name == weapon) || !Build.Guns.TryGetValue(weapon, out var prefab)) return held;
        if (held != null) Despawn(held.NetworkObject);
        var gun = Spawn(prefab, p == Players[0], p.Body.transform.position).GetComponent<Gun>();
        p.Body.GetComponent<PlayerPickup>().objInHand = gun.gameObject;
        return gun;
    }

    private static Gun Held(Player p)
    {
        var inHand = p.Body.GetComponent<PlayerPickup>().objInHand;
        return inHand != null ? inHand.GetComponent<Gun>() : null;
    }

    private static Player Find(string name) =>
        Players.FirstOrDefault(x => x.Name == name) ?? throw new ArgumentException($"No player '{name}' in the match");

    private static string Tag(Player p) => "{PLAYER_NAME}:{" + p.Client.PlayerId + "}";

    private static NetworkObject Spawn(NetworkObject prefab, bool owner, Vector3 at) =>
        InstanceFinder.ClientManager.Objects.Spawn(prefab, owner, at, Quaternion.identity);

    private static void Despawn(NetworkObject nob) => InstanceFinder.ClientManager.Objects.Despawn(nob);
}
