/*
 * Moves a swarm toward a target that enters its attraction zone, hovering heightDistance above it
 * and a horizontal distance to one side. Movement uses SmoothDamp, capped per step at maxSpeed.
 * When the player touches the swarm's own trigger, the swarm is scared: child animators get
 * IsScared, the horizontal distance widens, and after scaredTime it reverts.
 */
using System.Collections.Generic;
using UnityEngine;

public class InsectFollowTarget : MonoBehaviour
{
    public string targetTag;
    public AttractionZone attractionZone;

    public float damping = 0.4f;
    public float horizontalDistanceNormal = 2.0f;
    public float horizontalDistanceScared = 4.0f;
    public float heightDistance = 1.0f;
    public float scaredTime = 2.0f;
    public float maxSpeed = 2.0f;

    public bool stayAhead = false;
    public Vector2 offset;


    private Transform target;
    private Vector3 currentVelocity;
    private List<Animator> insects;

    private float lastScareTime;
    private bool isScared;
    private float currentDistance;
    private Vector3 newPos;


    void Start()
    {
        newPos = transform.position;
        attractionZone.onTriggerEnter += OnTargetEnter;
        attractionZone.onTriggerExit += OnTargetExit;
        currentDistance = horizontalDistanceNormal;

        insects = new List<Animator>();
        // Only direct children with an Animator are collected; this list drives the IsScared flag.
        foreach (Transform insect in transform)
        {
            Animator animator = insect.GetComponent<Animator>();
            if (animator != null)
            {
                insects.Add(animator);
            }
        }
    }

	
	void FixedUpdate()
    {
        if (target == null)
            return;

        Move();
        Scare();

        // newPos stays separate from the shown position so the offset is not fed back into the
        // next smoothing step.
        if (stayAhead)
        {
            transform.position = newPos + offset.ToVector3();
        }
        else
        {
            transform.position = newPos;
        }
    }

    void Move()
    {
        Vector3 toGo = target.position + Vector3.up * heightDistance;
        // The swarm keeps to the side it is already on: with the target to its left, it settles to
        // the target's right. With stayAhead it always aims right.
        if (target.position.x < newPos.x || stayAhead)
        {
            toGo += Vector3.right * currentDistance;
        }
        else
        {
            toGo += Vector3.left * currentDistance;
        }

        Vector3 tempPos = Vector3.SmoothDamp(newPos, toGo, ref currentVelocity, damping);
        Vector3 deltaPos = tempPos - newPos;

        // Cap the speed
        if (deltaPos.magnitude > maxSpeed)
        {
            deltaPos = deltaPos.normalized * maxSpeed;
        }

        newPos += deltaPos;
    }

    void Scare()
    {
        if (isScared && Time.time - lastScareTime > scaredTime)
        {
            foreach (Animator insect in insects)
            {
                insect.SetBool("IsScared", false);
            }
            isScared = false;
            currentDistance = horizontalDistanceNormal;
        }
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        if (other.tag != "Player")
        {
            return;
        }

        foreach (Animator insect in insects)
        {
            insect.SetBool("IsScared", true);
        }
        isScared = true;
        currentDistance = horizontalDistanceScared;
        lastScareTime = Time.time;
    }

    void OnTargetEnter(Collider2D other)
    {
        if (other.tag != targetTag)
        {
            return;
        }
        target = other.transform;
    }

    void OnTargetExit(Collider2D other)
    {
        if (other.tag != targetTag)
        {
            return;
        }
        // Losing the target halts FixedUpdate, which leaves the swarm where it is.
        target = null;
    }
}
