// Stand-in for the game's weapons: a shared gun with its shoot and impact RPCs, and weapon types with their own kill effect.
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

/// <summary>A networked gun, held by a player but spawned as its own object.</summary>
public abstract class Gun : NetworkBehaviour
{
    public void ShootObservers(Vector3 origin, Vector3 direction) => RpcLogic___ShootObservers_1822474934(origin, direction);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___ShootObservers_1822474934(Vector3 origin, Vector3 direction) =>
        GetComponent<AudioSource>().PlayOneShot(Build.Clip(GetType().Name.ToLowerInvariant() + "_shot"), 1f);

    public void SpawnVFX(Vector3 point, Vector3 normal) => RpcLogic___SpawnVFX_3359372830(point, normal);

    /// <summary>A short-lived impact effect where the bullet landed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___SpawnVFX_3359372830(Vector3 point, Vector3 normal)
    {
        var fx = new GameObject("BulletImpact");
        fx.transform.tag = "vfx";
        fx.transform.SetPositionAndRotation(point, Quaternion.LookRotation(normal));
        fx.AddComponent<ParticleSystem>();
        fx.AddComponent<Lifetime>().Seconds = 10f;
    }

    /// <summary>Runs when this gun's holder kills someone.</summary>
    internal abstract void KillShockWave();

    /// <summary>The kill confirmation every weapon plays, louder for heavier ones.</summary>
    protected void ShockWave(float volume) => SoundManager.Instance.Play("kill_confirm", volume);
}

public sealed class Bayshore : Gun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override void KillShockWave() => ShockWave(1f);
}

public sealed class Revolver : Gun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override void KillShockWave() => ShockWave(0.8f);
}

public sealed class Shotgun : Gun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal override void KillShockWave() => ShockWave(0.6f);
}
