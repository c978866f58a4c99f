/*
 * Reacts to a spinning blox touching it by setting the death animation flag, playing a death sound
 * and clearing the flag again after deathTime seconds. Contacts reach HandleCollision either from
 * Unity's own messages to this object or, when it has no Collider2D, from a CollisionProxy found
 * in its hierarchy.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

public class Slime : MonoBehaviour {
    #region HEADER FIELDS

    [SerializeField]
    bool isVertical = false;
    [SerializeField]
    string verticalAnimParam = "IsVertical";
    [SerializeField]
    string dieAnimParam = "IsDead";
    public float deathTime = 3f;

    #endregion

    public Animator cachedAnimator { get; private set; }
    public CollisionProxy cachedCollider { get; private set; }

    PlaySoundResult deathSound, respawnSound;
    TimerWrapper respawnTimer;

    #region UNITY CALLS

    void Awake() {
        cachedAnimator = this.GetComponentInHierarchy<Animator>();

        // The proxy's events are hooked only when this object has no Collider2D of its own, so
        // contacts then come from the proxy's collider.
        if (GetComponent<Collider2D>() == null) {
            cachedCollider = this.GetComponentInHierarchy<CollisionProxy>();

            if (cachedCollider != null) {
                cachedCollider.onTriggerEnter2D += OnTriggerEnter2D;
                cachedCollider.onCollisionEnter2D += OnCollisionEnter2D;
            }
        }

        respawnTimer = new TimerWrapper();
    }

    void Start() {
        if (cachedAnimator != null)
            cachedAnimator.SetBool(verticalAnimParam, this.isVertical);
    }

    void OnDestroy() {
        respawnTimer.SafeCancel();
        deathSound.SafeStop();
        respawnSound.SafeStop();

        // cachedCollider is set only in the no-collider branch of Awake, so this unhooks just the
        // handlers added there.
        if (cachedCollider != null) {
            cachedCollider.onTriggerEnter2D -= OnTriggerEnter2D;
            cachedCollider.onCollisionEnter2D -= OnCollisionEnter2D;
        }
    }

    void OnTriggerEnter2D(Collider2D col) {
        HandleCollision(col);
    }

    void OnCollisionEnter2D(Collision2D col) {
        HandleCollision(col.collider);
    }

    void HandleCollision(Collider2D col) {
        if (Singletons.noxBlox.blox.IsBloxInstanceSpinning(col)) {
            Blox.NotifyOfInteraction(this, EInteractionTarget.Enemy_Slime, EInteractionMode.Attack);
            DieThenAutoRespawn();
        }
    }

    #endregion

    #region RESPAWN METHODS

    void DieThenAutoRespawn() {
        if (cachedAnimator != null)
            cachedAnimator.SetBool(dieAnimParam, true);

        deathSound.SafeStop();
        deathSound = Singletons.audio.PlaySound("Slime_Die");

        // Respawn runs deathTime seconds later; with the default of 3, the dead flag stays true
        // for three seconds.
        respawnTimer.StartAutoTimer(deathTime, Respawn);
    }

    void Respawn() {
        if (cachedAnimator != null)
            cachedAnimator.SetBool(dieAnimParam, false);

        respawnSound.SafeStop();
        respawnSound = Singletons.audio.PlaySound("Slime_Respawn");
    }

    #endregion
}
