/*
 * Drives the player character's life cycle: the first spawn at a checkpoint, death on DeathZone
 * contact, a timed fade-and-teleport, and respawn at the active checkpoint. Kill hands the actual
 * death to DelayDeath, and Kill_Internal then chains three timers: the fade to black after 1
 * second, the teleport in KillAfterDelay after 2 seconds, and SpawnPlayer 1.35 seconds after that.
 * isDead and isSpawned gate both Kill and the pause button; a pause pressed while dead or
 * unspawned is queued until the next spawn.
 */
using UnityEngine;
using System;
using TelmeTra;

public class NoxState : MonoBehaviour
{
    public const int INPUT_PRIORITY = -3;

    public Action onDeath;
    public Action onDeathTeleport;
    public Action onRespawn;
    public Action onSpawn;

    [HideInInspector]
    public bool isDead;
    [HideInInspector]
    public bool isSpawned;
    
    private Vector3 startPosition;
    private Checkpoint checkpoint;
    private bool wantsToPauseOnSpawn;
    
    private TimerWrapper killTimer;
    private TimerWrapper fadeTimer;
    private TimerWrapper spawnTimer;

    void Awake()
    {
        this.killTimer = new TimerWrapper();
        this.fadeTimer = new TimerWrapper();
        this.spawnTimer = new TimerWrapper();
        DelayDeath.StopAllDelayers(true);
    }
    void Start()
    {
        // Starts dead and unspawned, so Kill is ignored and pause requests are queued until Spawn
        // runs.
        this.isDead = true;
        this.isSpawned = false;
        this.wantsToPauseOnSpawn = false;

        // Serves as the fallback respawn point when no checkpoint is set.
        this.startPosition = transform.position;
        InputController.RegisterToSingleButtonEvent("PauseMenu", OnInputPause, INPUT_PRIORITY);
    }
    void OnDestroy()
    {
        killTimer.SafeCancel();
        fadeTimer.SafeCancel();
        spawnTimer.SafeCancel();

        // Releases the DelayedDeath control lock in case the object is destroyed while a death is
        // still pending.
        if (Singletons.noxController != null)
            Singletons.noxController.RestoreControl(PreventNoxControlSource.DelayedDeath, true);

        DelayDeath.ResetCallbacks();

        InputController.UnregisterFromSingleButtonEvent("PauseMenu", OnInputPause);
    }

    /// <summary>
    /// Hides the character and blocks control until Spawn releases the Spawn lock. It also sets
    /// canNoxTrigger to false on the given checkpoint.
    /// </summary>
    public void SetSpawnCheckpoint(Checkpoint point)
    {
        this.isSpawned = false;
        SetCheckpoint(point);
        point.canNoxTrigger = false;
        
        Singletons.noxAnim.Hide();
        Singletons.noxController.PreventControl(PreventNoxControlSource.Spawn);
    }
    public void Spawn()
    {
        this.isSpawned = true;
        this.isDead = false;

        Singletons.noxController.TeleportTo(respawnPosition);
        Singletons.noxController.Spawn();
        Singletons.camera2d.allowMovement = true;
        
        Singletons.noxAnim.Show();
        Singletons.noxController.RestoreControl(PreventNoxControlSource.Spawn);
        
        onSpawn.SafeInvoke();

        if (this.wantsToPauseOnSpawn)
            DoPause();
    }

    public Vector3 respawnPosition
    {
        get
        {
            // Takes the checkpoint position raised by 3.5 units and forces z to 0, so a checkpoint
            // at (10, 2, 5) gives (10, 5.5, 0).
            var pos = (checkpoint == null) ? startPosition : checkpoint.transform.position + Vector3.up * 3.5f;
            pos.z = 0;
            return pos;
        }
    }
    public void SetCheckpoint(Checkpoint point)
    {
        this.checkpoint = point;
    }
    public bool IsActiveCheckpoint(Checkpoint cp)
    {
        return cp == checkpoint;
    }
    public Checkpoint GetActiveCheckpoint()
    {
        return this.checkpoint;
    }
    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.tag == "DeathZone")
            Kill();
    }
    void OnCollisionEnter2D(Collision2D other)
    {
        if (other.gameObject.tag == "DeathZone")
            Kill();
    }
    /// <summary>
    /// Marks the player dead and unspawned, so Kill is ignored and pause input is queued during the
    /// reload.
    /// </summary>
    public void PrepareForLevelReload()
    {
        isDead = true;
        isSpawned = false;
    }
    /// <summary>
    /// Ignored while dead or after the level end is reached. Control is locked at once, but the
    /// death itself waits until DelayDeath calls Kill_Internal.
    /// </summary>
    public void Kill()
    {
        if (isDead)
            return;
        if (Singletons.levelManager != null && Singletons.levelManager.hasReachedTheEnd)
            return;

        Singletons.noxController.PreventControl(PreventNoxControlSource.DelayedDeath);
        DelayDeath.WaitUntilReadyToDie(Kill_Internal, false);
    }
    void Kill_Internal()
    {
        isDead = true;
        Singletons.audio.PlaySound("Nox_Death");
        Singletons.noxController.RestoreControl(PreventNoxControlSource.DelayedDeath, true);
        
        // The fade starts 1 second after death and the teleport happens at 2 seconds.
        killTimer.StartAutoTimer(2f, KillAfterDelay, true);
        fadeTimer.StartAutoTimer(1f, DeathBlackFade, true);
        
        Singletons.noxController.Die();
        Singletons.camera2d.allowMovement = false;
        
        onDeath.SafeInvoke();
    }
    void DeathBlackFade()
    {
        Singletons.blackFade.FadeToOpaque(1f);
    }
    void KillAfterDelay()
    {
        // Checkpoint.
        if (checkpoint != null)
            checkpoint.Activate(Checkpoint.EActivationMode.Default);
        
        // Moves both the character's transform and the camera before the fade back, then fires
        // onDeathTeleport.
        transform.position = respawnPosition;
        Singletons.camera2d.TeleportTo(respawnPosition);

        // Black Fade
        Singletons.blackFade.FadeToTransparent(1f);

        onDeathTeleport.SafeInvoke();
        
        // Respawn.
        spawnTimer.StartAutoTimer(1.35f, SpawnPlayer, true);
        
    }
    /// <summary>
    /// Unlike Spawn, this also fires onRespawn, and it does not call noxAnim.Show or release the
    /// Spawn control lock.
    /// </summary>
    void SpawnPlayer()
    {
        this.isDead = false;
        this.isSpawned = true;

        Singletons.noxController.TeleportTo(respawnPosition);
        Singletons.noxController.Spawn();
        Singletons.camera2d.allowMovement = true;

        onSpawn.SafeInvoke();
        onRespawn.SafeInvoke();

        if (this.wantsToPauseOnSpawn)
            DoPause();
    }

    void OnInputPause(SingleButtonInputEvent e)
    {
        if (Singletons.levelManager == null || Singletons.levelManager.hasReachedTheEnd)
            return;

        if (e.IsButtonDown())
        {
            // While the player is dead or unspawned, the pause is remembered and later performed
            // by Spawn or SpawnPlayer.
            if (this.isDead || !this.isSpawned)
            {
                this.wantsToPauseOnSpawn = true;
            }
            else
            {
                // Deferred to the end of the frame, with the level-end check repeated because the
                // state can change before then.
                Singletons.gameUpdate.DoAtEndOfFrame(() => 
                {
                    if (Singletons.levelManager == null || Singletons.levelManager.hasReachedTheEnd)
                        return;
                    DoPause();
                });
            }
                
            // The press is consumed and input is stopped in both branches.
            e.FullyConsume(-1);
            Singletons.inputController.Stop(true, true);
        }
    }

    void DoPause()
    {
        this.wantsToPauseOnSpawn = false;
        Singletons.menu.ShowMainMenu(EMenu.PauseMenu);
    }
}
