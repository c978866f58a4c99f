/*
 * Moves a camera target each physics step toward a followed actor. Actors register under an id
 * with a priority, and the highest priority is followed. FixedUpdate sets nextPosition to the
 * actor position plus the averaged offsetter offsets, and may add velocity-based lead. Blocker and
 * bounds fallbacks can then replace that position before the mover writes transform.position.
 * Blockers and bounds read nextPosition through the base class, so it must be set before they are
 * queried.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Camera2D
{
    public class CameraTarget : AbstractCameraTarget
    {
        [Header("Camera Leading")]
        public bool leadHorizontally = true;
        public bool leadDownwards = true;

        /// <summary>
        /// This is the largest change in lead velocity per second when lead is not being reversed.
        /// The deceleration values apply when the gap to the character velocity opposes the
        /// existing lead.
        /// </summary>
        public float leadAcceleration = 5f;
        public float leadHorzDeceleration = 4f;
        public float leadVertDeceleration = 2f;

        public float horzReverseTime = 1f;
        /// <summary>
        /// Seconds of continuous falling before downward lead may start to build up.
        /// </summary>
        public float downwardsFallTime = 0.5f;

        /// <summary>
        /// Each lead velocity component is clamped to plus or minus this value. The same value is
        /// the divisor that normalises lead into maxLead units.
        /// </summary>
        public float maxLeadAtSpeed = 20f;
        /// <summary>
        /// This is the world offset at full lead. For example, lead x at maxLeadAtSpeed adds 2
        /// units to x.
        /// </summary>
        public Vector2 maxLead = new Vector2(2f, 1f);

        [Header("Camera Movement")]
        public AbstractMover mover;
        public AbstractBounds bounds;
        /// <summary>
        /// Must be non-null, because FixedUpdate iterates it on every step. Every entry is queried,
        /// including ones that end up unblocked.
        /// </summary>
        public List<AbstractBlocker> blockers;
        public List<AbstractOffseter> offseters;

        private Actor actorToFollow;
        /// <summary>
        /// Registered actors, kept in insertion order, with one entry per id. Several ids may point
        /// at the same actor.
        /// </summary>
        private List<ActorData> actorsData;

        /// <summary>
        /// Accumulated lead that persists across steps. Its y is only ever clamped into the range
        /// from -maxLeadAtSpeed to 0.
        /// </summary>
        private Vector2 leadVelocity;
        private float currentFallTime;

        /// <summary>
        /// FixedUpdate does nothing while this is false.
        /// </summary>
        [HideInInspector]
        public bool canMove = true;

        public override Vector3 nextPosition { get; set; }
        public override Vector3 currentPosition { get { return transform.position; } }

        public override Actor actor { get { return actorToFollow; } }

        // Use this for initialization
        void Awake()
        {
            canMove = true;
            actorsData = new List<ActorData>();
        }

        /// <summary>
        /// If the id already exists, this only raises its priority, never lowers it, and keeps the
        /// stored actor even when a different one is passed. It returns before SetActor, so a
        /// raised priority takes effect only at the next add or remove.
        /// </summary>
        public void AddActor(Actor actor, string id, int priority)
        {
            for (int a = actorsData.Count - 1; a >= 0; --a)
            {
                if (actorsData[a].id == id)
                {
                    if (actorsData[a].priority < priority)
                    {
                        actorsData[a].priority = priority;
                    }
                    return;
                }
            }

            ActorData data = new ActorData(actor, id, priority);
            actorsData.Add(data);
            SetActor();
        }

        /// <summary>
        /// Removes every entry holding this actor, whatever its id, then picks the followed actor
        /// again.
        /// </summary>
        public void RemoveActor(Actor actor)
        {
            // Iterating backwards keeps RemoveAt from skipping the element that shifts into the
            // removed slot.
            for (int a = actorsData.Count - 1; a >= 0; --a)
            {
                if (actorsData[a].actor == actor)
                {
                    actorsData.RemoveAt(a);
                }
            }

            SetActor();
        }

        public void RemoveActor(string id)
        {
            for (int a = actorsData.Count - 1; a >= 0; --a)
            {
                if (actorsData[a].id == id)
                {
                    actorsData.RemoveAt(a);
                }
            }

            SetActor();
        }

        /// <summary>
        /// Picks the highest priority using a strict comparison while walking backwards, so the
        /// most recently added entry wins ties. Priorities below 0 are never chosen. An empty list
        /// or all-negative priorities therefore log an error and set the followed actor to null,
        /// which makes FixedUpdate stop.
        /// </summary>
        void SetActor()
        {
            int priority = -1;
            Actor actor = null;

            for (int a = actorsData.Count - 1; a >= 0; --a)
            {
                if (actorsData[a].priority > priority)
                {
                    priority = actorsData[a].priority;
                    actor = actorsData[a].actor;
                }
            }

            if (priority == -1)
            {
                Debug.LogError("Couldn't set actor");
            }

            actorToFollow = actor;
        }

        /// <summary>
        /// Moves the transform directly and leaves nextPosition and any mover state untouched.
        /// </summary>
        public void TeleportTo(Vector3 destination)
        {
            transform.position = destination;
        }

        /// <summary>
        /// Adds a lead offset to nextPosition, so it must run after nextPosition is set from the
        /// actor. Lead velocity chases the character velocity at a rate limited per second.
        /// </summary>
        private void AdjustNextPosition(float deltaTime)
        {
            if (leadHorizontally)
            {
                // first, compare the character velocity with the last velocity
                // if they are different, change direction and process change over time
                // if they are the same, we either slow down or stay the same

                // First - compare velocities, calculate what max direction is
                float horVelocity = Singletons.character.GetVelocity().x - leadVelocity.x;

                // Reversal means the existing lead and the gap are both above 0.001 in size and
                // have opposite signs.
                bool slowingDueToChangeDir = (!LightfallUtilities.IsApproxEqual(leadVelocity.x, 0f, 0.001f)
                                              && !LightfallUtilities.IsApproxEqual(horVelocity, 0f, 0.001f)
                                              && leadVelocity.x > 0f != horVelocity > 0f);

                // For example, with lead 10 and character velocity -5, the gap is -15. At 4 per
                // second with 0.02 s steps, the lead changes by -0.08 this step.
                float maxSpeedCharacterDecelerationDueToChangeDir = slowingDueToChangeDir ? leadHorzDeceleration : leadAcceleration;

                // Clamp the gap to the rate times deltaTime, keeping its sign.
                if (horVelocity < 0f)
                {
                    horVelocity = Mathf.Max(horVelocity, -maxSpeedCharacterDecelerationDueToChangeDir * deltaTime);
                }
                else
                {
                    horVelocity = Mathf.Min(horVelocity, maxSpeedCharacterDecelerationDueToChangeDir * deltaTime);
                }

                // Lead changes only while the controller reports a horizontal direction. Otherwise
                // it keeps its current value rather than decaying.
                bool validChange = Singletons.noxController.GetHorizontalDirection(Singletons.noxController.velocity) != TelmeTra.CharacterNavigation.CharacterNavigationController.EDirection.None;

                // Nox's wall sliding triggers this so don't modify lead velocity if it's the case
                if (validChange && !Singletons.noxController.IsTouchingWall())
                {
                    leadVelocity.x = Mathf.Clamp(leadVelocity.x + horVelocity, -maxLeadAtSpeed, maxLeadAtSpeed);
                }
            }

            // initially thought to stop "downStopWhenTooHigh" but when dropping from a high position (i.e. Sun Canon enemy)
            // it gets an abnormally big velocity and pops the camera in a weird way not fit for a platformer
            // so instead, implement some sort of fall timer so we lead down (i.e. falling anim takes a bit long to start)
            if (leadDownwards)
            {
                float vertVelocity = Singletons.character.GetVelocity().y - leadVelocity.y;
                // Slowing means there is already some downward lead and the gap is above 0.001, so
                // the character is moving upward relative to the lead.
                bool slowingDueToChangeDir = !LightfallUtilities.IsApproxEqual(leadVelocity.y, 0f, 0.001f) && !LightfallUtilities.IsApproxOrLess(vertVelocity, 0f, 0.001f);

                float maxSpeedCharacterDecelerationDueToChangeDir = slowingDueToChangeDir ? leadVertDeceleration : leadAcceleration;
                bool canFall = false;

                // Pulling the downward lead back happens at once and resets the fall timer.
                if (slowingDueToChangeDir)
                {
                    canFall = true;
                    currentFallTime = 0f;
                }
                else
                {
                    // Any non-negative character y velocity resets the timer, so downward lead
                    // needs an unbroken fall.
                    if (Singletons.character.GetVelocity().y >= 0f)
                    {
                        currentFallTime = 0f;
                    }
                    // The timer is compared before this step's time is added. Lead therefore
                    // starts one step after the accumulated fall time reaches downwardsFallTime.
                    canFall = currentFallTime >= downwardsFallTime;
                    currentFallTime += deltaTime;
                }

                if (canFall)
                {
                    // Limit the gap to the rate times deltaTime, keeping its sign, as on the
                    // horizontal axis.
                    if (vertVelocity < 0f)
                    {
                        vertVelocity = Mathf.Clamp(vertVelocity, -maxSpeedCharacterDecelerationDueToChangeDir * deltaTime, 0f);
                    }
                    else
                    {
                        vertVelocity = Mathf.Clamp(vertVelocity, 0f, maxSpeedCharacterDecelerationDueToChangeDir * deltaTime);
                    }

                    // Add to direction, and clamp up to zero - camera won't move up at any point by lead calculation
                    leadVelocity.y = Mathf.Clamp(leadVelocity.y + vertVelocity, -maxLeadAtSpeed, 0f);
                }
            }

            // Lead is normalised by maxLeadAtSpeed and scaled by maxLead.
            Vector2 tmp = (leadVelocity / maxLeadAtSpeed);
            // For example, lead (10, -20) with maxLeadAtSpeed 20 and maxLead (2, 1) adds (1, -1)
            // to nextPosition.
            tmp.x *= maxLead.x;
            tmp.y *= maxLead.y;
            nextPosition += tmp.ToVector3();
        }

        private void MoveTo(Vector3 destination)
        {
            transform.position = mover.Move(this, destination);
        }

        /// <summary>
        /// The order matters: offset and lead must be in nextPosition before blockers and bounds
        /// read it, and the mover runs last.
        /// </summary>
        void FixedUpdate()
        {
            // With no followed actor, for example after every entry is removed, the camera stays
            // where it is.
            if (canMove == false || actor == null)
            {
                return;
            }

            nextPosition = actor.transform.position + Offset();

            if (actor.leadCamera)
            {
                AdjustNextPosition(Time.fixedDeltaTime);
            }

            List<BlockedInfo> infos = IsBlocked();
            // The fallback is computed from all infos. When none is blocked, it is the current
            // position.
            Vector3 tmp = FindBlockedFallbackPosition(infos);

            bool isBlocked = false;
            foreach (BlockedInfo info in infos)
            {
                if (info.isBlocked)
                {
                    isBlocked = true;
                    break;
                }
            }

            bool isOutside = false;
            Vector3 outsideFallbackPosition = Vector3.zero;
            // Bounds are optional. Without them isOutside stays false and only blockers apply.
            if (bounds != null)
            {
                isOutside = bounds.IsOutsideBounds(this, out outsideFallbackPosition);
            }

            // When both apply, each axis takes the fallback closer to a reference point. For x the
            // reference is the actor's x; for y it is the camera's current y. For example, with
            // actor x 10, blocker x 8 and bounds x 13, x becomes 8.
            if (isBlocked && isOutside)
            {
                // Built as a Vector2, so nextPosition gets z 0 in this branch.
                Vector2 position = Vector2.zero;
                float distX = Mathf.Abs(actor.transform.position.x - tmp.x);
                float distXOuts = Mathf.Abs(actor.transform.position.x - outsideFallbackPosition.x);
                if (distX < distXOuts)
                {
                    position.x = tmp.x;
                }
                else
                {
                    position.x = outsideFallbackPosition.x;
                }

                float distY = Mathf.Abs(transform.position.y - tmp.y);
                float distYOuts = Mathf.Abs(transform.position.y - outsideFallbackPosition.y);
                if (distY < distYOuts)
                {
                    position.y = tmp.y;
                }
                else
                {
                    position.y = outsideFallbackPosition.y;
                }

                nextPosition = position;
            }
            else if (isBlocked)
            {
                nextPosition = tmp;
            }
            else if (isOutside)
            {
                nextPosition = outsideFallbackPosition;
            }

            MoveTo(nextPosition);
        }

        /// <summary>
        /// No blocked info returns the current position, and one blocked info returns its own
        /// fallback with z 0.
        /// </summary>
        private Vector3 FindBlockedFallbackPosition(List<BlockedInfo> infos)
        {
            List<BlockedInfo> processInfos = new List<BlockedInfo>();
            foreach (BlockedInfo info in infos)
            {
                if (info.isBlocked)
                {
                    processInfos.Add(info);
                }
            }

            if (processInfos.Count == 0)
            {
                return transform.position;
            }

            if (processInfos.Count == 1)
            {
                return processInfos[0].fallbackPosition;
            }

            // With several blockers, a horizontal block sets x and a vertical one sets y; the last
            // of each kind wins. An axis no blocker touched keeps the current position.
            float x = transform.position.x, y = transform.position.y;

            int count = 0;
            foreach (BlockedInfo blocked in processInfos)
            {
                ++count;

                // A blocker with both horizontal and vertical flags sets only x. One blocked only
                // by its own flag sets neither axis.
                if (blocked.blockFromLeft || blocked.blockFromRight)
                {
                    x = blocked.fallbackPosition.x;
                }
                else if (blocked.blockFromTop || blocked.blockFromBottom)
                {
                    y = blocked.fallbackPosition.y;
                }
            }

            return new Vector3(x, y);
        }

        /// <summary>
        /// Returns one info per blocker, in list order, whether blocked or not.
        /// </summary>
        private List<BlockedInfo> IsBlocked()
        {
            List<BlockedInfo> infos = new List<BlockedInfo>();
            foreach (AbstractBlocker blocker in blockers)
            {
                infos.Add(blocker.IsBlocked(this));
            }
            return infos;
        }

        /// <summary>
        /// Averages the offsets of the offsetters that returned true. For example, (2, 0) and (0,
        /// 1) give (1, 0.5). If none applies, the result is zero.
        /// </summary>
        private Vector3 Offset()
        {
            Vector2 tmpOffset = Vector2.zero;
            Vector2 offset;
            int processed = 0;
            foreach (AbstractOffseter offseter in offseters)
            {
                if (offseter.Offset(this, out offset))
                {
                    tmpOffset += offset;
                    ++processed;
                }
            }

            if (processed > 0)
            {
                return (tmpOffset / processed).ToVector3();
            }

            return Vector3.zero;
        }

        /// <summary>
        /// A class rather than a struct, so AddActor can raise a priority in place through the list
        /// indexer.
        /// </summary>
        private class ActorData
        {
            public string id;
            public int priority;
            public Actor actor;

            public ActorData(Actor actor, string id, int priority)
            {
                this.id = id;
                this.priority = priority;
                this.actor = actor;
            }
        }
    }
}
