/*
 * Extension methods shared across the game: null-guarded invocation of delegates and UnityEvents,
 * array and list search and removal, stepped transform rotation, animator state polling, component
 * lookup over transform hierarchies, Rigidbody2D deceleration, and guarded helpers for operations,
 * HTTP requests, text colouring and MasterAudio sound results. Each animator wait builds a closure
 * that either subscribes to Singletons.gameUpdate.onUpdate and detaches itself, or is returned as
 * an AsyncOperation tick function. A captured flag inside that closure records whether onEnter
 * already fired. State names become "LayerName.StateName" full paths so they can be compared with
 * fullPathHash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TelmeTra;
using DarkTonic.MasterAudio;
using Rewired;

public static class LightfallExtensions {	
	// Generic Extensions
	// -----------------------
	public static void SafeInvoke(this Action action) {
        // Skips the call when the delegate is null instead of throwing; the overloads below do the
        // same for one to four arguments.
        if (action != null)
            action();
    }
    public static void SafeInvoke<Arg0>(this Action<Arg0> action, Arg0 arg0) {
		if (action != null)
			action(arg0);
	}
    public static void SafeInvoke<Arg0, Arg1>(this Action<Arg0, Arg1> action, Arg0 arg0, Arg1 arg1) {
		if (action != null)
			action(arg0, arg1);
	}
    public static void SafeInvoke<Arg0, Arg1, Arg2>(this Action<Arg0, Arg1, Arg2> action, Arg0 arg0, Arg1 arg1, Arg2 arg2) {
		if (action != null)
			action(arg0, arg1, arg2);
	}
	public static void SafeInvoke<Arg0, Arg1, Arg2, Arg3>(this Action<Arg0, Arg1, Arg2, Arg3> action, Arg0 arg0, Arg1 arg1, Arg2 arg2, Arg3 arg3) {
		if (action != null)
			action(arg0, arg1, arg2, arg3);
	}
	
	/// <summary>
	/// With a null delegate a freshly constructed Ret is returned, so value types come back zeroed
	/// and reference types as a new instance; the new() constraint rules out types such as string.
	/// </summary>
	public static Ret SafeInvoke<Ret>(this Func<Ret> func) where Ret : new() {
        return (func != null) ? func() : new Ret();
    }	
    public static Ret SafeInvoke<Arg0, Ret>(this Func<Arg0, Ret> func, Arg0 arg0) where Ret : new() {
        return (func != null) ? func(arg0) : new Ret();
	}
    public static Ret SafeInvoke<Arg0, Arg1, Ret>(this Func<Arg0, Arg1, Ret> func, Arg0 arg0, Arg1 arg1) where Ret : new() {
        return (func != null) ? func(arg0, arg1) : new Ret();
	}
    public static Ret SafeInvoke<Arg0, Arg1, Arg2, Ret>(this Func<Arg0, Arg1, Arg2, Ret> func, Arg0 arg0, Arg1 arg1, Arg2 arg2) where Ret : new() {
        return (func != null) ? func(arg0, arg1, arg2) : new Ret();
	}
    public static Ret SafeInvoke<Arg0, Arg1, Arg2, Arg3, Ret>(this Func<Arg0, Arg1, Arg2, Arg3, Ret> func, Arg0 arg0, Arg1 arg1, Arg2 arg2, Arg3 arg3) where Ret : new() {
        return (func != null) ? func(arg0, arg1, arg2, arg3) : new Ret();
	}
	
	public static void SafeInvoke(this UnityEvent action) {
        if (action != null)
            action.Invoke();
    }
    public static void SafeInvoke<Arg0>(this UnityEvent<Arg0> action, Arg0 arg0) {
		if (action != null)
			action.Invoke(arg0);
	}
    public static void SafeInvoke<Arg0, Arg1>(this UnityEvent<Arg0, Arg1> action, Arg0 arg0, Arg1 arg1) {
		if (action != null)
			action.Invoke(arg0, arg1);
	}
    public static void SafeInvoke<Arg0, Arg1, Arg2>(this UnityEvent<Arg0, Arg1, Arg2> action, Arg0 arg0, Arg1 arg1, Arg2 arg2) {
		if (action != null)
			action.Invoke(arg0, arg1, arg2);
	}
	public static void SafeInvoke<Arg0, Arg1, Arg2, Arg3>(this UnityEvent<Arg0, Arg1, Arg2, Arg3> action, Arg0 arg0, Arg1 arg1, Arg2 arg2, Arg3 arg3) {
		if (action != null)
			action.Invoke(arg0, arg1, arg2, arg3);
	}

	/// <summary>
	/// Null slots are skipped before Equals is called, so searching for null always gives -1 even
	/// if the array holds nulls, and Contains inherits this. A null array throws at Length.
	/// </summary>
	public static int FirstIndex<ElementType>(this ElementType[] array, ElementType element) {
        for (int i = 0; i < array.Length; i++) {
            if (array[i] != null && array[i].Equals(element))
                return i;
        }
		
		return -1;
	}	
	
	/// <summary>
	/// Same rules scanning from the end, so the highest match wins: 'b' in [a, b, b] gives 2.
	/// </summary>
	public static int LastIndex<ElementType>(this ElementType[] array, ElementType element) {
        for (int i = array.Length - 1; i >= 0; i--) {
            if (array[i] != null && array[i].Equals(element))
                return i;
        }
		
		return -1;
	}
	
	/// <summary>
	/// A null predicate matches anything, returning 0 for a non-empty array and -1 for an empty
	/// one; unlike the element overload, null elements reach the predicate.
	/// </summary>
	public static int FirstIndex<ElementType>(this ElementType[] array, Predicate<ElementType> predicate) {
        for (int i = 0; i < array.Length; i++) {
            if (predicate == null || predicate(array[i]))
                return i;
        }
		
		return -1;
	}	
	
	public static int LastIndex<ElementType>(this ElementType[] array, Predicate<ElementType> predicate) {
        for (int i = array.Length - 1; i >= 0; i--) {
            if (predicate == null || predicate(array[i]))
                return i;
        }
		
		return -1;
	}
	
	public static bool Contains<ElementType>(this ElementType[] array, ElementType element) {
		return (FirstIndex<ElementType>(array, element) >= 0);
	}
	
	/// <summary>
	/// A null callback still enumerates the whole sequence, each call becoming a no-op; a null
	/// sequence throws at GetEnumerator.
	/// </summary>
	public static void ForEach<ElementType>(this IEnumerable<ElementType> array, Action<ElementType> callback) {
		IEnumerator<ElementType> enumerator = array.GetEnumerator();
		while (enumerator.MoveNext())
			SafeInvoke<ElementType>(callback, enumerator.Current);
	}
	
	/// <summary>
	/// A null sequence fails, a null predicate passes, an empty sequence passes; enumeration stops
	/// at the first failing element.
	/// </summary>
	public static bool TrueForAll<ElementType>(this IEnumerable<ElementType> array, Func<ElementType, bool> predicate) {
		if (array == null)
			return false;
		
		if (predicate == null)
			return true;
		
		IEnumerator<ElementType> enumerator = array.GetEnumerator();
		while (enumerator.MoveNext())
			if (!predicate(enumerator.Current))
				return false;
		
		return true;
	}
	
	/// <summary>
	/// Uniqueness follows List.Contains and so the element type's default equality; true means the
	/// element was appended.
	/// </summary>
	public static bool AddIfUnique<ElementType>(this List<ElementType> list, ElementType element) {
		if (list == null)
			return false;
		
		if (list.Contains(element))
			return false;
		
		list.Add(element);
		return true;
	}

	/// <summary>
	/// With removeOnceOnly each entry of remove cancels one match and is deleted from the caller's
	/// remove list: list [a, b, a] with remove [a] becomes [b, a] and remove empties; with false
	/// the result is [b].
	/// </summary>
	public static void RemoveRange<ElementType>(this List<ElementType> list, List<ElementType> remove, bool removeOnceOnly = true) {
		if (list == null || remove == null)
			return;
		
		for (int i = 0; i < list.Count; i++) {
			// Null entries are never removed, since Equals cannot be called on them.
			if (list[i] == null)
				continue;
			
			for (int j = remove.Count - 1; j >= 0; j--) {
				if (list[i].Equals(remove[j])) {
					// The post-decrement keeps i on this slot, so the element shifted into it by
					// RemoveAt is checked next.
					list.RemoveAt(i--);
					
					if (removeOnceOnly)
						remove.RemoveAt(j);
					break;
				}
			}
		}
	}
	
	
	// Unity Extensions
	// -----------------------
	public static bool RotateTowards(this Transform transform, Quaternion targetRotation, float rotationStep, bool overshoot = false) {
		// Remaining angle in degrees; when it is within one step, with the step's sign ignored,
		// the target counts as reached and true is returned, otherwise the transform moves
		// rotationStep degrees toward the target and false is returned.
		float val = Quaternion.Angle(transform.rotation, targetRotation);
		
		if (LightfallUtilities.IsApproxOrLess(val, Mathf.Abs(rotationStep))) {
			if (!overshoot) {
				transform.rotation = targetRotation;
			} else {		
				// Rotating the transform to the target by the specified value
				Quaternion deltaRotation = (targetRotation * Quaternion.Inverse(transform.rotation));
				// The overshoot branch takes the axis that QuaternionToAxisAngle extracts from the
				// current-to-target delta and applies a rotation of val degrees about it on top of
				// the current rotation.
				Vector3 deltaAxis; float deltaValue;
				LightfallUtilities.QuaternionToAxisAngle(deltaRotation, out deltaAxis, out deltaValue);
				deltaRotation = Quaternion.AngleAxis(val, deltaAxis);
				transform.rotation = (deltaRotation * transform.rotation);
			}
			
			return true;
		}
		
		transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, rotationStep);
		return false;
	}
	
	public static bool RotateAround(this Transform transform, Vector3 axis, float angle, Quaternion targetRotation) {
		Vector3 forwardBeforeRot = transform.forward;					// Store the initial forward
		Vector3 upBeforeRot = transform.up;								// Store the initial up
			
		transform.Rotate(axis, angle);									// Perform the rotation and store the vectors again
		Vector3 forwardAfterRot = transform.forward;					// Store the rotated forward
				
		// Figure out which axis was being rotated around
		if (LightfallUtilities.IsApproxEqual(forwardBeforeRot, forwardAfterRot)) {
			// Determine if the up vector changed at all, if it didn't, then stop the rotation.
			Vector3 upAfterRot = transform.up;
			// An unchanged forward means the spin was about the forward axis, so progress is
			// judged on the up vector; if up did not change either, as with angle 0, false is
			// returned.
			if (!LightfallUtilities.IsApproxEqual(upBeforeRot, upAfterRot)) {
				
				// Determine the target up vector
				Vector3 upTargetRot = targetRotation * Vector3.up;
				
				// A negative dot product means the rotation went passed the target vector, so we're done.
				{
					// Example: target up (0,1,0), before (0.8,0.6,0), after (-0.8,0.6,0) give
					// offsets (-0.8,0.4,0) and (0.8,0.4,0), dot -0.48, so the vector crossed the
					// target and true is returned. The transform keeps the overshoot; nothing
					// snaps it to targetRotation.
					Vector3 upToTargetDirNew = (upTargetRot - upAfterRot);
					Vector3 upToTargetDirOld = (upTargetRot - upBeforeRot);
					return (Vector3.Dot(upToTargetDirNew, upToTargetDirOld) < 0.0f);
				}
			}
		} else {
			// Determine the target forward vector
			Vector3 forwardTargetRot = targetRotation * Vector3.forward;
			
			// A negative dot product means the rotation went passed the target vector, so we're done.
			{
				Vector3 forwardToTargetDirNew = (forwardTargetRot - forwardAfterRot);
				Vector3 forwardToTargetDirOld = (forwardTargetRot - forwardBeforeRot);
				return (Vector3.Dot(forwardToTargetDirNew, forwardToTargetDirOld) < 0.0f);
			}
		}
		return false;
	}
	
	/// <summary>
	/// Hashes "LayerName.StateName" with Animator.StringToHash so the hash overload can compare it
	/// with AnimatorStateInfo.fullPathHash.
	/// </summary>
	public static UnhandledOperation WaitForAnimation(this Animator animator, string stateName, int stateLayer = 0, Action onEnter = null, Action onExit = null)
		=> animator.WaitForAnimation(Animator.StringToHash((BishopStringUtilities.GetGameThreadSharedString(animator.GetLayerName(stateLayer)) + "." + stateName).ToString()), stateLayer, onEnter, onExit);
	public static UnhandledOperation WaitForAnimation(this Animator animator, int stateHash, int stateLayer = 0, Action onEnter = null, Action onExit = null)
		=> WaitForAnimationInternal(animator, stateHash, stateLayer, onEnter, onExit);
	/// <summary>
	/// The op is started before any polling. Each onUpdate call runs two phases: wait until the
	/// layer's current state has stateHash and fire onEnter, then wait until normalizedTime reaches
	/// 1 within 0.001 or the state changes, then detach, complete op with true and fire onExit.
	/// </summary>
	private static UnhandledOperation WaitForAnimationInternal(this Animator animator, int stateHash, int stateLayer = 0, Action onEnter = null, Action onExit = null, bool runRightAway = false) {
		UnhandledOperation op = new UnhandledOperation(true);
		op.Run();
		
		bool hasEnteredAnim = false;
		// Declared null first so the lambda can refer to itself when unsubscribing.
		Action<float> pollAnimator = null;
		pollAnimator = (deltaTime) => {
			// A canceled op only detaches the poller; neither callback fires.
			if (op.wasCanceled) {
				Singletons.gameUpdate.onUpdate -= pollAnimator;
				return;
			}
			
			if (animator != null && animator.isInitialized && animator.isActiveAndEnabled) {
				if (!hasEnteredAnim) {
					// Since this animator had not caused us to enter the code block, check if now it has
					AnimatorStateInfo animInfo = animator.GetCurrentAnimatorStateInfo(stateLayer);
					if (animInfo.fullPathHash == stateHash) {
						hasEnteredAnim = true;
						onEnter.SafeInvoke();
					}
				} else {
					// This animator is already inside the animation, so check if it's done or exited the animation
					AnimatorStateInfo animInfo = animator.GetCurrentAnimatorStateInfo(stateLayer);
					// normalizedTime counts whole passes through the state, so a looping state
					// ends here after its first loop.
					if (LightfallUtilities.IsApproxOrMore(animInfo.normalizedTime, 1f, 0.001f) || animInfo.fullPathHash != stateHash) {
						Singletons.gameUpdate.onUpdate -= pollAnimator;
						op.Complete(true);
						onExit.SafeInvoke();
					}
				}
			} else {
				// Fake that we hit this animation for the onEnter call if we haven't already
				if (!hasEnteredAnim)
					onEnter.SafeInvoke();
					
				// Fake that we left the animation if the Animator is destroyed or is disabled
				onExit.SafeInvoke();
				Singletons.gameUpdate.onUpdate -= pollAnimator;
			}
			};
		
		Singletons.gameUpdate.onUpdate += pollAnimator;
		// runRightAway polls once synchronously, so a state that is already current is detected,
		// and onEnter fired, before this method returns.
		if (runRightAway)
			pollAnimator(Time.deltaTime);
		
		return op;
	}
	/// <summary>
	/// Waits for the layer to leave its current state, then hands over to WaitForAnimationInternal
	/// for whichever state follows.
	/// </summary>
	public static UnhandledOperation.Wrapper WaitForNextAnimation(this Animator animator, int layer = 0, Action onEnter = null, Action onExit = null) {
		UnhandledOperation.Wrapper op = new UnhandledOperation.Wrapper(new UnhandledOperation(true));
		op.operation.Run();
		
		// Read at once with no null check, so the animator must exist when this is called.
		int initialState = animator.GetCurrentAnimatorStateInfo(layer).fullPathHash;
		Action<float> pollAnimator = null;
		pollAnimator = (deltaTime) => {
			// If the operation got canceled, remove our internal calls to us
			if (op.operation.wasCanceled) {
				Singletons.gameUpdate.onUpdate -= pollAnimator;
				return;
			}
			
			if (animator != null && animator.isInitialized && animator.isActiveAndEnabled) {
				int state = animator.GetCurrentAnimatorStateInfo(layer).fullPathHash;
				if (state != initialState) {
					Singletons.gameUpdate.onUpdate -= pollAnimator;					
					op.operation.Complete(true);
					// The first-phase operation completes at the state change and the wrapper then
					// holds a new operation tracking the new state, polled right away so onEnter
					// fires in this same update; anyone who kept the first operation sees it
					// finish here.
					op.operation = animator.WaitForAnimationInternal(state, layer, onEnter, onExit, true);
				}
			} else {
				// An unusable animator completes with false and fires both callbacks together.
				op.operation.Complete(false);
				onEnter.SafeInvoke();
				onExit.SafeInvoke();
				Singletons.gameUpdate.onUpdate -= pollAnimator;
			}
			};
		
		Singletons.gameUpdate.onUpdate += pollAnimator;
		return op;
	}
	
	public static AsyncOperation WaitForEndOfAnimation(this Animator animator, string stateName, int layer = 0, Action onEnter = null, Action onEndOrExit = null)
		=> animator.WaitForEndOfAnimation(Animator.StringToHash((BishopStringUtilities.GetGameThreadSharedString(animator.GetLayerName(layer)) + "." + stateName).ToString()), layer, onEnter, onEndOrExit);
	/// <summary>
	/// Same enter-then-end logic as WaitForAnimationInternal, but the lambda returns true once the
	/// state ends, is left, or the animator becomes unusable, and false otherwise, so it needs no
	/// onUpdate subscription of its own.
	/// </summary>
	public static AsyncOperation WaitForEndOfAnimation(this Animator animator, int stateHash, int layer = 0, Action onEnter = null, Action onEndOrExit = null) {
		bool hasEnteredAnim = false;
		Func<float, bool> pollAnimator = (deltaTime) => {
			if (animator != null && animator.isInitialized && animator.isActiveAndEnabled) {
				if (!hasEnteredAnim) {
					// Since this animator had not caused us to enter the code block, check if now it has
					AnimatorStateInfo animInfo = animator.GetCurrentAnimatorStateInfo(layer);
					if (animInfo.fullPathHash == stateHash) {
						hasEnteredAnim = true;
						onEnter.SafeInvoke();
					}
				} else {
					// This animator is already inside the animation, so check if it's done or exited the animation
					AnimatorStateInfo animInfo = animator.GetCurrentAnimatorStateInfo(layer);
					if (LightfallUtilities.IsApproxOrMore(animInfo.normalizedTime, 1f, 0.001f) || animInfo.fullPathHash != stateHash) {
						onEndOrExit.SafeInvoke();
						return true;
					}
				}				
			} else {
				// Fake that we hit this animation for the onEnter call if we haven't already
				if (!hasEnteredAnim)
					onEnter.SafeInvoke();
				
				// Fake that we left the animation if the Animator is destroyed or is disabled
				onEndOrExit.SafeInvoke();
				return true; 
			}
			return false;
			};
		
		AsyncOperation async = new AsyncOperation(null, pollAnimator, null, false, true);
		async.Run();
		return async;
	}
	
	/// <summary>
	/// Never waits for entry and has no onEnter: it only waits out a state that is current right
	/// now.
	/// </summary>
	public static UnhandledOperation WaitIfPlayingAnimation(this Animator animator, string stateName, int stateLayer = 0, Action onExit = null) {
		UnhandledOperation op = new UnhandledOperation(true);
		op.Run();
		
		int hash = Animator.StringToHash((BishopStringUtilities.GetGameThreadSharedString(animator.GetLayerName(stateLayer)) + "." + stateName).ToString());
		
		// Determine if we should immediately return by checking if we're not inside the animator state
		if (animator.GetCurrentAnimatorStateInfo(stateLayer).fullPathHash != hash) {
			// When the state is not current, op completes and onExit fires synchronously, before
			// the caller receives op.
			op.Complete(true);
			onExit.SafeInvoke();
			return op;
		}
			
		Action<float> pollAnimator = null;
		pollAnimator = (deltaTime) => {
			if (op.wasCanceled) {
				Singletons.gameUpdate.onUpdate -= pollAnimator;
				return;
			}
				
			if (animator != null && animator.isInitialized && animator.isActiveAndEnabled) {
				AnimatorStateInfo animInfo = animator.GetCurrentAnimatorStateInfo(stateLayer);
				if (LightfallUtilities.IsApproxOrMore(animInfo.normalizedTime, 1f, 0.001f) || animInfo.fullPathHash != hash) {
					Singletons.gameUpdate.onUpdate -= pollAnimator;
					op.Complete(true);
					onExit.SafeInvoke();
				}
			} else {
				// Fake that we would have entered the animation if the Animator was disabled so far
				op.Complete(false);
				onExit.SafeInvoke();
				Singletons.gameUpdate.onUpdate -= pollAnimator;
			}
			};
		
		Singletons.gameUpdate.onUpdate += pollAnimator;
		return op;
	}
	
	/// <summary>
	/// Compares only the current state, so this is false while a transition into the state is still
	/// running.
	/// </summary>
	public static bool IsAnimationPlaying(this Animator animator, string stateName, int stateLayer = 0)
		=> animator.GetCurrentAnimatorStateInfo(stateLayer).IsName(animator.GetLayerName(stateLayer) + "." + stateName);
	
	/// <summary>
	/// Also true during a transition whose destination is the named state.
	/// </summary>
	public static bool IsAnimationPlayingOrInTransition(this Animator animator, string stateName, int layer = 0) {
		string fullStateName = (BishopStringUtilities.GetGameThreadSharedString(animator.GetLayerName(layer)) + "." + stateName).ToString();
		return (
			animator.GetCurrentAnimatorStateInfo(layer).IsName(fullStateName) ||
			(animator.IsInTransition(layer) && animator.GetNextAnimatorStateInfo(layer).IsName(fullStateName))
		);
	}
	
	/// <summary>
	/// Quaternion is a struct, so the helper changes the local copy, which is returned; the
	/// caller's value changes only if reassigned.
	/// </summary>
	public static Quaternion Normalize(this Quaternion quaternion) {
		LightfallUtilities.Normalize(ref quaternion);
		return quaternion;
	}

	public static Quaternion Clamp(this Quaternion quaternion, float maxRotationAngle) {
		LightfallUtilities.Clamp(ref quaternion, maxRotationAngle);
		return quaternion;
	}
	
	public static bool IsNonZero(this Rect rect)
		=> (rect.width > 0) && (rect.height > 0);
	
	public static Vector2[] Corners(this Rect rect)
		=> new Vector2[] { rect.BottomRight(), rect.max, rect.TopLeft(), rect.min };
	
	/// <summary>
	/// Each edge moves inward by amount, so each side shrinks by twice it: 10 x 10 shrunk by 2 is 6
	/// x 6. A negative amount grows the rect; more than half a side leaves a negative size that
	/// IsNonZero reports as empty.
	/// </summary>
	public static Rect Shrink(this Rect rect, float amount) {
		Vector2 vector = (Vector2.one * amount);
		rect.min += vector;
		rect.max -= vector;
		return rect;
	}
	
	
	/// <summary>
	/// Unity's overloaded == treats destroyed objects as null, so destroyed components are caught
	/// as well as null references.
	/// </summary>
	public static bool WasDestroyed(this MonoBehaviour obj)
		=> ((obj == null) || (obj.gameObject == null));
	
	// Fetches the Component from this GameObject's hierarchy, if there is one
	public static ComponentType GetComponentInHierarchy<ComponentType>(this GameObject obj) where ComponentType : Component
		=> ((obj == null) ? null : obj.transform.GetComponentInHierarchy<ComponentType>());
	public static ComponentType GetComponentInHierarchy<ComponentType>(this Component cmp) where ComponentType : Component
		=> cmp.GetComponentInHierarchy<ComponentType>(null);
	
	public static ComponentType GetComponentInHierarchy<ComponentType>(this GameObject obj, Func<ComponentType, bool> predicate) where ComponentType : Component
		=> ((obj == null) ? null : obj.transform.GetComponentInHierarchy<ComponentType>(predicate));
	/// <summary>
	/// Depth-first pre-order search: this object, then each child subtree in sibling order,
	/// returning the first component passing predicate. Only the first component of the type on
	/// each object is checked.
	/// </summary>
	public static ComponentType GetComponentInHierarchy<ComponentType>(this Component cmp, Func<ComponentType, bool> predicate) where ComponentType : Component {
		// Just for easy calling, so the user doesn't need to check if this thing is null
		if (cmp == null)
			return null;
		
		ComponentType toRet = cmp.GetComponent<ComponentType>();
		if (toRet != null && (predicate == null || predicate(toRet)))
			return toRet;
		
		// A predicate failing on this object does not stop the search into children.
		for (int i = 0; i < cmp.transform.childCount; i++) {
			toRet = cmp.transform.GetChild(i).GetComponentInHierarchy<ComponentType>(predicate);
			if (toRet != null)
				return toRet;
		}
		
		return null;
	}
	
	// Fetches the Components from this GameObject's hierarchy, if there are any
	public static List<ComponentType> GetComponentsInHierarchy<ComponentType>(this GameObject obj) where ComponentType : Component
		=> ((obj == null) ? new List<ComponentType>() : obj.transform.GetComponentsInHierarchy<ComponentType>());
	public static List<ComponentType> GetComponentsInHierarchy<ComponentType>(this Component cmp) where ComponentType : Component
		=> cmp.GetComponentsInHierarchy<ComponentType>(null);
	
	public static List<ComponentType> GetComponentsInHierarchy<ComponentType>(this GameObject obj, Func<ComponentType, bool> predicate) where ComponentType : Component
		=> ((obj == null) ? new List<ComponentType>() : obj.transform.GetComponentsInHierarchy<ComponentType>(predicate));
	/// <summary>
	/// Returns an empty list, never null, when nothing matches or the receiver is null.
	/// </summary>
	public static List<ComponentType> GetComponentsInHierarchy<ComponentType>(this Component cmp, Func<ComponentType, bool> predicate) where ComponentType : Component {
		if (cmp == null)
			return new List<ComponentType>();

		List<ComponentType> toRet = new List<ComponentType>();
		GetComponentsRecursivelyInHierarchy<ComponentType>(cmp, toRet, predicate);
		return toRet;
	}
	/// <summary>
	/// Appends in the same pre-order, at most one component per object, visiting the whole subtree.
	/// </summary>
	private static void GetComponentsRecursivelyInHierarchy<ComponentType>(this Component cmp, List<ComponentType> currentList, Func<ComponentType, bool> predicate) where ComponentType : Component {
		// Check this transform for the desired component, and add it to the list if it's found
		ComponentType toAdd = cmp.GetComponent<ComponentType>();
		if (toAdd != null && (predicate == null || predicate(toAdd)))
			currentList.Add(toAdd);
		
		// Get all the desired components from the children
		for (int i = 0; i < cmp.transform.childCount; i++)
			cmp.transform.GetChild(i).GetComponentsRecursivelyInHierarchy<ComponentType>(currentList, predicate);
	}
	
	
	// Gets the component from this transform, or the closest parent that has that component
	public static ComponentType GetParent<ComponentType>(this GameObject obj) where ComponentType : Component
		=> ((obj == null) ? null : obj.transform.GetParent<ComponentType>());
	/// <summary>
	/// Checks this object first, then walks up the parents, so the nearest match wins; null means
	/// none up to the root.
	/// </summary>
	public static ComponentType GetParent<ComponentType>(this Component cmp) where ComponentType : Component {
		if (cmp == null)
			return null;
		
		// Remember to start checking at ourself first
		ComponentType component = cmp.GetComponent<ComponentType>();
		Transform currentTrans = cmp.transform.parent;
		while (component == null && currentTrans != null) {
			component = currentTrans.GetComponent<ComponentType>();
			currentTrans = currentTrans.parent;
		}
		
		return component;
	}
	
	// Determines if this transform is the parent of another transform, recursively by calling down the chain, as well
	public static bool IsParentOf(this Transform transform, Transform other) {
		// If transform happens to be null, then it's not a parent of anything
		if (transform == null)
			return false;
		
		// A transform counts as its own parent, so this is true when other is the same transform.
		if (transform == other)
			return true;
		
		// Searches the whole subtree below transform rather than other's parent chain; a null
		// other gives false.
		for (int i = 0; i < transform.childCount; i++)
			if (transform.GetChild(i).IsParentOf(other))
				return true;
		
		return false;
	}
	
	public static UnhandledOperation.Wrapper<AsyncOperation> SlowDownWithDrag(this Rigidbody2D body, float dragOverride = 0.0f) {
		// A dragOverride of about 0 falls back to the body's own drag, and to 1 when that drag is
		// 0 or less.
		float drag = LightfallUtilities.IsApproxEqual(dragOverride, 0f, 0.001f) ? (LightfallUtilities.IsApproxOrLess(body.drag, 0f, 0.001f) ? 1f : body.drag) : dragOverride;
		
		AsyncOperation async = new AsyncOperation(null, (deltaTime) => {
			// Each tick lowers speed by drag * deltaTime along the current direction, clamped at
			// the speed so it never reverses: speed 5, drag 2, deltaTime 0.5 give 4, and the body
			// stops after 5 / 2 = 2.5 seconds. Speeds of 0.001 or less snap to zero.
			Vector2 velocity = body.velocity;
			float magnitude = velocity.magnitude;
			if (magnitude > 1e-3f) {
				Vector2 normalized = (velocity / magnitude);
				velocity -= (normalized * Mathf.Min(magnitude, (drag * deltaTime)));
				body.velocity = velocity;
			} else {
				body.velocity = Vector2.zero;
			}
			
			return LightfallUtilities.IsApproxEqual(body.velocity, Vector2.zero);
			}, (wasCanceled) => {
				// Zeroes velocity and returns false only for a cancel.
				body.velocity = Vector2.zero;
				return !wasCanceled;
			}  , true, true);
		
		// If Run fails, an empty wrapper is returned instead of the operation.
		if (!async.Run())
			return new UnhandledOperation.Wrapper<AsyncOperation>();
		
		return new UnhandledOperation.Wrapper<AsyncOperation>(async);
	}
	
	public static void SafeCancel(this UnhandledOperation op) {
		if (op != null)
			op.Cancel();
	}
	
	public static bool IsRunningSafe(this UnhandledOperation op)
		=> (op != null && op.isRunning);
	
	public static void SafeReset(this UnhandledOperation op) {
		if (op != null)
			op.Reset();
	}
	
	
	/// <summary>
	/// Any operation still held by the handle is canceled before the new request replaces it; a
	/// null handle does nothing.
	/// </summary>
	public static void SafeHTTPRequest(this UnhandledOperation.Wrapper<HTTPRequestHandle> handle, WWW request, float timeout, Action<HTTPRequestHandle> onFinish = null, MonoBehaviour coroutineRunner = null) {
		if (handle == null)
			return;
		
		if (handle.operation != null)
			handle.operation.Cancel();
		
		handle.operation = LightfallUtilities.LaunchHTTPRequest(request, timeout, onFinish, coroutineRunner);
	}

	
	/// <summary>
	/// A TextGradient on the same object takes the whole colour set; without one, only defaultColor
	/// is applied.
	/// </summary>
	public static void SetColor(this Text text, GradientColors colors) {
		if (text == null)
			return;
		
		TextGradient textGrad = text.GetComponent<TextGradient>();
		if (textGrad != null) {
			textGrad.SetColors(colors);
			return;
		}
		
		text.color = colors.defaultColor;
	}
	
	
	public static bool IsValidSafe(this CrossPlatformUser user)
		=> (user != null && user.IsValid());
	
	
	// Extra MasterAudio Nested Functions for safety options that start a "FadeOutNow" Coroutine but the object could then become destroyed
	public static void SafeStop(this PlaySoundResult psr) {
		// Stops only a variation that is still playing; null or ended results are ignored.
		if (psr.IsPlaysingSafe())
            psr.ActingVariation.Stop();
	}
	
	public static bool IsValid(this PlaySoundResult psr)
		=> (psr != null && psr.ActingVariation != null);
	
	public static bool IsPlaysingSafe(this PlaySoundResult psr)
		=> (psr.IsValid() && psr.ActingVariation.IsPlaying);

	public static void SafeFadeOut(this PlaySoundResult psr, float duration) {
		if (psr.IsPlaysingSafe())
            psr.ActingVariation.FadeOutNow(duration);
	}

	public static void SafeFadeOutAndStop(this PlaySoundResult psr, ref TimerWrapper timer, float duration) {
        // timer is passed by ref so a missing one is created and stored in the caller's field. A
        // playing sound fades over duration and an auto timer of the same length then calls
        // SafeStop, which rechecks that it still plays; otherwise any pending timer is canceled.
        if (timer == null)
            timer = new TimerWrapper();
		
		if (psr.IsPlaysingSafe()) {
            timer.StartAutoTimer(duration, () => psr.SafeStop(), true, GameUpdate.ETimerType.Time);
            psr.ActingVariation.FadeOutNow(duration);
		} else {
			timer.SafeCancel();
		}
	}
}
