using UnityEngine;
using System;

/// <summary>
/// MonoBehaviour that subscribes to a Collider2D and sends specific events based on lambdas assigned to it
/// </summary>
public class CollisionProxy : MonoBehaviour
{
	public System.Action<Collision2D> onCollisionEnter2D;
	public System.Action<Collision2D> onCollisionExit2D;
	public System.Action<Collider2D> onTriggerEnter2D;
	public System.Action<Collider2D> onTriggerExit2D;

	public Collider2D col { get; private set; }

	/// <summary>
	/// Caches this object's own Collider2D; the property is null if there is none.
	/// </summary>
	void Awake()
	{
		this.col = this.GetComponent<Collider2D>();
	}

	void OnCollisionEnter2D(Collision2D col)
	{
		// SafeInvoke is used because each delegate field may have no subscribers.
		this.onCollisionEnter2D.SafeInvoke(col);
	}

	void OnCollisionExit2D(Collision2D col)
	{
		this.onCollisionExit2D.SafeInvoke(col);
	}

	void OnTriggerEnter2D(Collider2D other)
	{
		this.onTriggerEnter2D.SafeInvoke(other);
	}

	void OnTriggerExit2D(Collider2D other)
	{
		this.onTriggerExit2D.SafeInvoke(other);
	}
}
