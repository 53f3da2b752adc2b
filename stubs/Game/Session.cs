// Stand-in for the game's session and menu singletons: settings, score, kill feed, sounds, cosmetics, kill cam, pause menu, lobby.
using System.Runtime.CompilerServices;
using FishNet;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Per-match settings: the local player and its kill count.</summary>
public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;
    internal int kills;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncreaseKillsAmount() => kills++;
}

/// <summary>The round counter of the match.</summary>
public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    public int TakeIndex;

    private void Awake() => Instance = this;
}

/// <summary>The kill feed: each line goes out to every client and is shown for a few seconds.</summary>
public class MatchLogs : NetworkBehaviour
{
    public static MatchLogs Instance;
    public GameObject chatLinePrefab;

    private void Awake() => Instance = this;

    public void RpcSendChatLineToAllObservers(string line) => RpcLogic___RpcSendChatLineToAllObservers_2110374471(line);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___RpcSendChatLineToAllObservers_2110374471(string line)
    {
        // Older lines move up one step, the new one goes at the bottom.
        var feed = Build.Feed;
        for (int i = 0; i < feed.childCount; i++) feed.GetChild(i).localPosition += new Vector3(0f, 35f, 0f);
        var go = Instantiate(chatLinePrefab, feed, false);
        go.GetComponentInChildren<TMP_Text>(true).text = ClientInstance.ReplaceAllPlayerNameTags(line);
    }
}

/// <summary>The kill feed of offline games (none here).</summary>
public class MatchLogsOffline : MonoBehaviour
{
    public static MatchLogsOffline Instance;
    public GameObject chatLinePrefab;
}

/// <summary>Marks a kill feed line.</summary>
public class MatchChatLine : MonoBehaviour { }

/// <summary>Plays the sounds that belong to no object; kept across scenes.</summary>
public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;

    private void Awake() => Instance = this;

    internal void Play(string clip, float volume) => GetComponent<AudioSource>().PlayOneShot(Build.Clip(clip), volume);
}

/// <summary>The suits, cigarettes and hats players can wear.</summary>
public class CosmeticsManager : MonoBehaviour
{
    public static CosmeticsManager Instance;
    public Material[] mats;
    public Material[] fparmsMats;
    public GameObject[] cigs;
    public GameObject[] hats;

    private void Awake() => Instance = this;
}

/// <summary>Player outline settings.</summary>
public static class OutlineHandler
{
    public static float OutlineWidthMultiplier = 1f;
    public static Color TeamColor = new(0.2f, 0.6f, 1f);
    public static Color EnemyColor = new(1f, 0.25f, 0.2f);
}

/// <summary>On the map's main camera: after the local player dies it looks at the body for a while.</summary>
public class KillCam : MonoBehaviour
{
    private Camera _player;
    private Vector3 _focus;
    private float _left;

    internal void Show(Camera player, Vector3 focus)
    {
        _player = player;
        _focus = focus;
        _left = 3f;
        player.enabled = false;
        GetComponent<Camera>().depth = 10f;
        enabled = true;
    }

    private void Update()
    {
        if (_left <= 0f) return;
        if ((_left -= Time.deltaTime) <= 0f) { enabled = false; return; }
        var from = _focus + new Vector3(0f, 3f, -4f);
        transform.SetPositionAndRotation(from, Quaternion.LookRotation(_focus - from));
    }

    /// <summary>Hands the view back to the player's camera.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        _left = 0f;
        GetComponent<Camera>().depth = -1f;
        if (_player != null) _player.enabled = true;
    }
}

/// <summary>The in-game menu (Escape in a map) and the way back to the main menu.</summary>
public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    internal GameObject mainMenu, pauseMenu, optionsMenu, firstInterface, secondInterface, voiceChatText;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && Settings.Instance != null) pauseMenu.SetActive(!pauseMenu.activeSelf);
    }

    /// <summary>Leaves the match for the main menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Menu()
    {
        pauseMenu.SetActive(false);
        InstanceFinder.ClientManager?.StopConnection();
        SceneManager.LoadScene("MainMenu");
    }
}

/// <summary>The voice chat overlay.</summary>
public class VoiceChatUI : MonoBehaviour
{
    public static VoiceChatUI Instance;

    private void Awake() => Instance = this;
}

/// <summary>The main menu; its start menu is the title screen, left by a click (its PLAY, through the menu's
/// EventSystem: not while the plugin has switched that off).</summary>
public class MenuController : MonoBehaviour
{
    public static MenuController Instance;
    public GameObject startMenu;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (startMenu == null || !startMenu.activeSelf || !Input.GetKeyDown(KeyCode.Mouse0)) return;
        foreach (var es in FindObjectsOfType<UnityEngine.EventSystems.EventSystem>())
            if (es.enabled) { startMenu.SetActive(false); return; }
    }
}

/// <summary>The lobby state: in a lobby, or searching for a quick match. Kept across scenes.</summary>
public class SteamLobby : MonoBehaviour
{
    public static SteamLobby Instance;
    public bool inSteamLobby;
    public bool findingQuickMatchLobby;

    private void Awake() => Instance = this;

    public void LeaveLobby() => inSteamLobby = false;

    public void CancelQuickMatch() => findingQuickMatchLobby = false;
}

/// <summary>Destroys its object after a while (effects, kill feed lines).</summary>
internal sealed class Lifetime : MonoBehaviour
{
    internal float Seconds = 5f;

    private void Update()
    {
        if ((Seconds -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }
}
