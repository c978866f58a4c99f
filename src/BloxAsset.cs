/*
 * Makes the visual Blox follow the Blox body each physics step and tilt it sideways in proportion
 * to horizontal speed while in FreeControl mode. Tilt can be blocked by any number of callers
 * through canTilt, which acts as a counter rather than a flag. Start wires particle playback to
 * the blox's spawn and unspawn events, and visibility is switched by enabling renderers and
 * deactivating extra objects.
 */
using System.Collections.Generic;
using UnityEngine;

public class BloxAsset : MonoBehaviour
{
    /// <summary>
    /// Is Blox allowed to tilt
    /// </summary>
    public bool canTilt
    {
        get
        {
            return numTiltBlockers <= 0;
        }

        // Each false adds a blocker and snaps rotation flat at once; each true removes one, never
        // going below zero. Example: two callers set false and one sets true, so the count is 1
        // and tilting stays off.
        set
        {
            if (value)
            {
                if (--numTiltBlockers < 0)
                {
                    numTiltBlockers = 0;
                }
            }
            else
            {
                ++numTiltBlockers;
                currentTilt = 0.0f;
                transform.rotation = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Number of disablers blocking tilt
    /// </summary>
    private int numTiltBlockers = 0;

    public float currentTilt { get; private set; }

    public ParticleSystem particles;

    [SerializeField]
    private GameObject cubeSprite;

    [SerializeField]
    private GameObject[] deactivateManuallyWhenInvis;

    public float nbFramesToReachCollider = 10f;

    public float maxTiltAngle = 20f;

    private Blox blox;

    private UnityEngine.Rigidbody2D cachedRigidBody;

    private List<Renderer> childrenRenderers;

    public UnityEngine.SpriteRenderer[] renderersToTint;

    public GameObject cube
    {
        get { return cubeSprite; }
    }

    private void Awake()
    {
        // Cached once in Awake so SetVisible can toggle the same renderers without searching the
        // hierarchy again.
        childrenRenderers = this.GetComponentsInHierarchy<Renderer>();
    }

    // Use this for initialization
    void Start()
    {
        blox = Singletons.noxBlox.blox;
        cachedRigidBody = blox.GetComponent<Rigidbody2D>();

        blox.onUnspawn += StopParticles;
        blox.onSpawn += StartParticles;
    }

    private void OnDestroy()
    {
        // blox is only set once Start has run, so this guards against unsubscribing from an object
        // that was never subscribed to.
        if (blox != null)
        {
            blox.onUnspawn -= StopParticles;
            blox.onSpawn -= StartParticles;
        }
    }

    void StartParticles(BloxControlMode controlMode)
    {
        if (particles != null && particles.gameObject.activeInHierarchy)
            particles.Play();
    }

    void StopParticles()
    {
        if (particles != null && particles.gameObject.activeInHierarchy)
        {
            particles.Clear();
            particles.Stop();
        }
    }

    private void FixedUpdate()
    {
        
        // keep position synchronized with the blox
        transform.position = blox.transform.position;

        if (canTilt)
        {
            if (blox.controlMode == BloxControlMode.FreeControl)
            {
                // Tilt
                Vector2 vel = cachedRigidBody.velocity;
                // Example: x velocity -5 with freeMoveMaxSpeed 10 and maxTiltAngle 20 gives ratio
                // 0.5 and tilt 0.5 * 20 * 1 = 10 degrees; velocity +5 gives -10.
                float xRatio = Mathf.Abs(vel.x) / blox.freeMoveMaxSpeed;
                currentTilt = xRatio * maxTiltAngle * -Mathf.Sign(vel.x);

                transform.rotation = Quaternion.Euler(0.0f, 0.0f, currentTilt);
            }
            else
            {
                currentTilt = 0.0f;
                transform.rotation = Quaternion.identity;
            }
        }
        else
        {
            // Rotation is not reset here because setting canTilt to false already zeroed it.
            currentTilt = 0.0f;
        }
    }

    public void SetTint(Color tint)
    {
        for (int i = 0; i < renderersToTint.Length; i++)
        {
            renderersToTint[i].color = tint;
        }
    }

    public void Show()
    {
        SetVisible(true);
    }

    public void Hide()
    {
        SetVisible(false);
    }

    public void SetVisible(bool isVisible)
    {
        for (int i = 0; i < childrenRenderers.Count; i++)
        {
            childrenRenderers[i].enabled = isVisible;
        }
        for (int i = 0; i < deactivateManuallyWhenInvis.Length; ++i)
        {
            if (deactivateManuallyWhenInvis[i] != null)
            {
                deactivateManuallyWhenInvis[i].SetActive(isVisible);
            }
        }
    }
}
