/*
 * Intro cutscene that hides Nox, turns off its physics and removes the death zone's tag during the
 * intro. Skipping teleports Nox to the respawn position and, when the spawn checkpoint sequence
 * completes, restores the DeathZone tag and shows Nox idle. MakeNoxFall instead drops a visible
 * Nox with a stunt-fall animation and plays death effects when it hits the collider.
 */
using UnityEngine;

public class A1L02_Cinematic : AbstractIntro
{
    public CollisionProxy deathCollider;

    private TimerWrapper makeNoxFallTimer;

    void Awake()
    {
        makeNoxFallTimer = new TimerWrapper();
    }

    protected override void Start()
    {
        base.Start();

        // Stops Nox from setting off the spawn checkpoint itself; OnSkipIntro starts it
        // explicitly.
        Singletons.startup.spawnCheckpoint.canNoxTrigger = false;
    }

    void OnDisable()
    {
        makeNoxFallTimer.SafeCancel();
    }

    public override void OnStartIntro()
    {
        canSkip = true;

        Singletons.noxController.DisablePhysics();
        Singletons.noxAnim.Hide();

        deathCollider.tag = "Untagged";
    }

    public override void OnFinishIntro()
    {
        canSkip = true;
    }

    public override void OnSkipIntro()
    {
        canSkip = false;
        makeNoxFallTimer.SafeCancel();

        Singletons.noxAnim.Hide();
        Singletons.noxController.EnablePhysics();
        Singletons.noxController.TeleportTo(Singletons.noxState.respawnPosition);

        Singletons.startup.StartSpawnCheckpoint(() =>
        {
            deathCollider.onTriggerEnter2D -= SpawnNox;
            deathCollider.tag = "DeathZone";

            Singletons.noxAnim.Show();
            Singletons.noxAnim.PlayAnim("NoxIdle");
        });
    }

    void MakeNoxFall()
    {
        canSkip = false;

        Singletons.noxController.EnablePhysics();
        Singletons.noxAnim.Show();
        Singletons.noxAnim.PlayAnim("NoxStuntFall");

        deathCollider.onTriggerEnter2D += SpawnNox;
    }

    void SpawnNox(Collider2D other)
    {
        // Unsubscribes on the first hit so the death effects play once.
        deathCollider.onTriggerEnter2D -= SpawnNox;

        Singletons.noxAnim.PlayAnim("NoxIdle");
        Singletons.noxAnim.PlayDeathFX();
        Singletons.audio.PlaySound("Nox_Death");
    }
}
