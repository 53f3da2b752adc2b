// Stand-in for the game's player scripts: movement and look, health, setup (cosmetics, own/enemy view), pickup, identity.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>The player's body: moved and turned by the host; drives the body animator, lens effect and speed readout.</summary>
public class FirstPersonController : NetworkBehaviour
{
    public Camera playerCamera;
    public LensDistortion lensDistortion;
    public ColorGrading colorGrading;
    internal Animator animator;
    internal GameObject torso, legLeft, legRight;
    internal Transform spine;
    internal TMP_Text speedText;
    private Vector3 _last;
    private float _speed = -1f;

    private static readonly int SpeedId = Animator.StringToHash("Speed");
    private static readonly int SlideId = Animator.StringToHash("Slide");
    private static readonly int GroundedId = Animator.StringToHash("Grounded");

    /// <summary>Turns the body to yaw, the camera and the upper body to pitch.</summary>
    internal void Look(float yaw, float pitch)
    {
        transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        playerCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        spine.localRotation = Quaternion.Euler(pitch * 0.5f, 0f, 0f);
    }

    private void Start()
    {
        // The post-processing settings are shared by every body: the owner's view resets them.
        if (IsOwner) colorGrading.saturation.value = 0f;
    }

    private void Update()
    {
        // Moves are teleports, so the measured speed is capped at a run and smoothed.
        var pos = transform.position;
        float dt = Time.deltaTime;
        float v = _speed < 0f || dt <= 0f ? 0f : Mathf.Min((pos - _last).magnitude / dt, 25f);
        _last = pos;
        _speed = Mathf.Lerp(Mathf.Max(_speed, 0f), v, 0.1f);
        bool grounded = pos.y < 0.05f;
        animator.SetFloat(SpeedId, _speed);
        animator.SetBool(GroundedId, grounded);
        animator.SetBool(SlideId, grounded && _speed > 12f);
        if (!IsOwner) return;
        lensDistortion.intensity.value = -_speed;
        speedText.text = $"Speed: {_speed:0.0}";
    }
}

/// <summary>Health; blows the player up into a ragdoll when killed.</summary>
public class PlayerHealth : NetworkBehaviour
{
    public GameObject graphics;
    internal KillCam killCamScript;
    internal bool spawnedRagdoll;
    internal TMP_Text healthText;

    private void Awake() => Awake___UserLogic();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake___UserLogic()
    {
        var main = Camera.main;
        killCamScript = main != null ? main.GetComponent<KillCam>() : null;
    }

    public void ExplodeForAll(Vector3 force) => RpcLogic___ExplodeForAll_2932883(force);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ExplodeForAll_2932883(Vector3 force)
    {
        if (spawnedRagdoll) return;
        spawnedRagdoll = true;
        if (healthText != null) healthText.text = "Health: 0";
        // The ragdoll is a copy of the body left in the scene; the hat flies off.
        var rag = Instantiate(graphics);
        rag.name = "Ragdoll";
        rag.transform.SetPositionAndRotation(graphics.transform.position, graphics.transform.rotation);
        rag.AddComponent<Rigidbody>();
        graphics.SetActive(false);
        var setup = GetComponent<PlayerSetup>();
        if (setup != null && setup.hat != null)
        {
            setup.hat.transform.SetParent(null, true);
            foreach (var rb in setup.hat.GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = false;
            setup.hat = null;
        }
        GetComponent<AudioSource>().PlayOneShot(Build.Clip("explode"), 1f);
        var fpc = GetComponent<FirstPersonController>();
        if (IsOwner)
        {
            fpc.colorGrading.saturation.value = -100f;
            if (killCamScript != null) killCamScript.Show(fpc.playerCamera, transform.position);
        }
    }
}

/// <summary>Cosmetics and the split between what the owner and what the others see.</summary>
public class PlayerSetup : NetworkBehaviour
{
    public int mat;
    public int cig = -1;
    public GameObject hat;
    public Material normalMat;
    public GameObject[] meshesToChange;
    public GameObject[] fpArmsSuits;
    public Transform hatToWearPosition;
    internal Camera[] cameras;
    internal Behaviour[] componentsToDisableForEnemy;
    internal GameObject[] gameObjectToDisableForEnemy;
    internal GameObject graphics;
    internal GameObject[] gameObjectsToDisableForMe;
    internal LayerMask lowMask, highMask;
    internal GameObject[] fpArms;
    private GameObject _cigWorn;

    private void Start()
    {
        if (IsOwner)
        {
            foreach (var go in gameObjectsToDisableForMe) go.SetActive(false);
            cameras[0].cullingMask = highMask.value | lowMask.value;
            return;
        }
        foreach (var b in componentsToDisableForEnemy) b.enabled = false;
        foreach (var go in gameObjectToDisableForEnemy) go.SetActive(false);
        foreach (var c in cameras) c.enabled = false;
    }

    public void ChangeDress(int mat, GameObject hat, int cig) => RpcLogic___ChangeDress_1489543276(mat, hat, cig);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ChangeDress_1489543276(int mat, GameObject hatPrefab, int cig)
    {
        var cm = CosmeticsManager.Instance;
        this.mat = mat;
        normalMat = cm.mats[mat];
        foreach (var go in meshesToChange) go.GetComponent<SkinnedMeshRenderer>().material = normalMat;
        foreach (var go in fpArmsSuits) go.GetComponent<SkinnedMeshRenderer>().material = cm.fparmsMats[mat];
        if (hat != null) Destroy(hat);
        hat = hatPrefab != null ? Wear(hatPrefab, 18) : null;
        if (_cigWorn != null) Destroy(_cigWorn);
        this.cig = cig;
        _cigWorn = cig >= 0 ? Wear(cm.cigs[cig], -1) : null;
    }

    private GameObject Wear(GameObject prefab, int layer)
    {
        var go = Instantiate(prefab, hatToWearPosition, false);
        if (layer >= 0) go.layer = layer;
        return go;
    }
}

/// <summary>Held items: the item in hand follows the hand point.</summary>
public class PlayerPickup : NetworkBehaviour
{
    public Transform fpArms;
    public GameObject objInHand;
    public GameObject objInLeftHand;
    public Transform[] pickupPositionOnline;
    internal GameObject OnlinePositions;

    private void Update()
    {
        if (objInHand == null) return;
        var hand = pickupPositionOnline[0];
        objInHand.transform.SetPositionAndRotation(hand.position, hand.rotation);
    }
}

/// <summary>Links a body to the client that plays it.</summary>
public class PlayerValues : NetworkBehaviour
{
    public ClientInstance playerClient;
}

/// <summary>A hand point under the player's OnlinePositions.</summary>
public class ItemPosition : MonoBehaviour { }

/// <summary>Points an item position at the bone that really holds the item.</summary>
public class SetItemPosition : MonoBehaviour
{
    public GameObject reference;
}

/// <summary>One connected player: id, platform id and name. Lives across scenes.</summary>
public class ClientInstance : NetworkBehaviour
{
    public static ClientInstance Instance;
    public int PlayerId;
    public ulong PlayerSteamID;
    public string PlayerName;

    private static readonly Regex NameTag = new(@"\{PLAYER_NAME\}:\{(\d+)\}");

    /// <summary>Replaces each {PLAYER_NAME}:{id} with that player's name.</summary>
    public static string ReplaceAllPlayerNameTags(string text) => NameTag.Replace(text, m =>
    {
        foreach (var c in FindObjectsOfType<ClientInstance>())
            if (c.PlayerId.ToString() == m.Groups[1].Value) return c.PlayerName;
        return m.Value;
    });
}
