/*
 * Base for menu elements that register input listeners at a priority. A plain component registers
 * only itself. An order-dependent component builds a children list from a custom order, from
 * components auto-detected in its hierarchy, or from both, and registers the whole tree, each
 * registration one priority lower than the previous one. In Awake, every component reachable
 * through an order-dependent component's children is barred from registering or changing priority
 * on its own, so the top of the tree drives registration. The shared ignore list stops each tree
 * walk from visiting a component twice.
 */
using System;
using System.Collections.Generic;
using TelmeTra;
using FullSerializer;
using UnityEngine;

[Serializable]
public class OrderDependentComponentData
{
	public OrderDependentComponentData() : this(false, false)
	{
	}

	public OrderDependentComponentData(bool isOrderDependent, bool doDetectChildren)
	{
		this.customInputOrder = new MenuComponent[0];
		this.autoDetectComponents = doDetectChildren;
		this.isActive = isOrderDependent;
	}

	public MenuComponent[] customInputOrder;

	public bool autoDetectComponents;

	[HideInInspector]
	[SerializeField]
	internal bool isActive;
}

public class MenuComponent : MonoBehaviour, ISerializationCallbackReceiver
{
	public AbstractMenu parentMenu { get; private set; }

	public virtual int ownerLocalPlayerId
	{
		get
		{
			// Falls back to player 0 when Awake found no parent menu. AbstractMenu overrides this
			// with its own id.
			if (!(this.parentMenu != null))
			{
				return DEFAULT_OWNER_PLAYER_ID;
			}
			return this.parentMenu.ownerLocalPlayerId;
		}
	}

	public MenuComponent() : this(false)
	{
	}

	public MenuComponent(bool isOrderDependent) : this(isOrderDependent, false, false)
	{
	}

	public MenuComponent(bool isOrderDependent, bool doRegisterForInput, bool doDetectChildren)
	{
		this.inputPriority = 0;
		this.wasInputPrioritySet = false;
		this.preventInputRegistration = false;
		this.wasRegisteredToInput = false;
		this.isOrderDependent = isOrderDependent;
		this.autoRegisterForInput = doRegisterForInput;
		if (this.isOrderDependent)
		{
			this.data = new OrderDependentComponentData(this.isOrderDependent, doDetectChildren);
		}
		else
		{
			this.data = null;
		}
		this.ignore = new List<MenuComponent>();
	}

	/// <summary>
	/// Keeps the hidden serialized flag in data equal to isOrderDependent in both directions of
	/// serialization.
	/// </summary>
	public void OnBeforeSerialize()
	{
		if (this.isOrderDependent != this.data.isActive)
		{
			this.data.isActive = this.isOrderDependent;
		}
	}

	public void OnAfterDeserialize()
	{
		if (this.isOrderDependent != this.data.isActive)
		{
			this.data.isActive = this.isOrderDependent;
		}
	}

	protected virtual void Awake()
	{
		this.parentMenu = this.GetParent<AbstractMenu>();
		this.RefreshChildComponents();
		this.PreventDependentChildrenInputRegistry();
	}

	protected virtual void Start()
	{
		if (this.autoRegisterForInput)
		{
			this.RegisterToInput();
		}
	}

	protected virtual void OnDestroy()
	{
		this.UnregisterAllFromInput();
	}

	public void RegisterToInput()
	{
		// Children of an order-dependent parent stop here, because their parent registers them.
		if (this.preventInputRegistration)
		{
			return;
		}
		this.wasRegisteredToInput = true;
		if (this.isOrderDependent)
		{
			this.UnregisterAllFromInput();
			// UnregisterAllFromInput clears this flag on the component itself, so it is set again
			// before the tree registers.
			this.wasRegisteredToInput = true;
			this.RegisterAllToInput();
		}
		else
		{
			// Unregisters first so that a second call does not add the same listeners twice.
			this.UnregisterInputListeners_Internal();
			this.Wrapper_RegisterInput_Internal(this.GetInputPriority());
		}
	}

	public void UnregisterFromInput()
	{
		this.wasRegisteredToInput = false;
		this.UnregisterInputListeners_Internal();
	}

	private void Wrapper_RegisterInput_Internal(int priority)
	{
		this.inputPriority = priority;
		this.wasInputPrioritySet = true;
		this.RegisterInputListeners_Internal(this.inputPriority);
	}

	protected virtual void RegisterInputListeners_Internal(int assignedPriority)
	{
	}

	protected virtual void UnregisterInputListeners_Internal()
	{
	}

	public int GetInputPriority()
	{
		if (!this.wasInputPrioritySet)
		{
			// Only counts listeners that belong to this owner (any player when the owner id is
			// negative) and that sit above the floor priority.
			Func<int, int, bool> isValid = delegate(int playerId, int priority)
			{
				if (this.ownerLocalPlayerId >= 0 && playerId != this.ownerLocalPlayerId)
				{
					return false;
				}
				return priority > MIN_AUTO_INPUT_PRIORITY;
			};
			Func<string, int, int, bool> isValidSingleButton = delegate(string inputName, int playerId, int priority)
			{
				return isValid(playerId, priority);
			};
			// If no listener matches, the result stays int.MaxValue and the priority becomes
			// int.MaxValue - 1.
			int lowestPriority = int.MaxValue;
			int foundPriority;
			bool hasLowestPriority = InputController.GetPreInputUpdateLowestPriority(isValid, out foundPriority);
			if (hasLowestPriority && foundPriority < lowestPriority)
			{
				lowestPriority = foundPriority;
			}
			hasLowestPriority = InputController.GetPostInputUpdateLowestPriority(isValid, out foundPriority);
			if (hasLowestPriority && foundPriority < lowestPriority)
			{
				lowestPriority = foundPriority;
			}
			hasLowestPriority = InputController.GetAxisEventLowestPriority(isValid, out foundPriority);
			if (hasLowestPriority && foundPriority < lowestPriority)
			{
				lowestPriority = foundPriority;
			}
			hasLowestPriority = InputController.GetButtonEventLowestPriority(isValid, out foundPriority);
			if (hasLowestPriority && foundPriority < lowestPriority)
			{
				lowestPriority = foundPriority;
			}
			hasLowestPriority = InputController.GetSingleButtonEventLowestPriority(isValidSingleButton, out foundPriority);
			if (hasLowestPriority && foundPriority < lowestPriority)
			{
				lowestPriority = foundPriority;
			}
			// Places this component one step below the lowest matching listener: a lowest of 3
			// gives 2. The result never drops below -100000, and it is cached until
			// SetInputPriority or registration replaces it.
			this.inputPriority = Mathf.Max(lowestPriority - 1, MIN_AUTO_INPUT_PRIORITY);
			this.wasInputPrioritySet = true;
		}
		return this.inputPriority;
	}

	public void SetInputPriority(int priority)
	{
		if (this.preventInputRegistration)
		{
			return;
		}
		this.inputPriority = priority;
		this.wasInputPrioritySet = true;
		// Registers again so the new priority takes effect, but only for a component that is
		// currently registered.
		if (this.wasRegisteredToInput)
		{
			this.RegisterToInput();
		}
	}

	public bool HasValidOrderingData()
	{
		return this.isOrderDependent && this.data != null && this.children != null && this.ignore != null;
	}

	public void RefreshChildComponents()
	{
		if (!this.isOrderDependent || this.data == null)
		{
			return;
		}
		if (this.data.customInputOrder != null && this.data.customInputOrder.Length > 0)
		{
			this.children = new List<MenuComponent>(this.data.customInputOrder);
			if (this.data.autoDetectComponents)
			{
				// When the custom list ends with this component, the detected ones are inserted
				// just before it; otherwise they are appended. Components already in the list are
				// skipped.
				int index = (this.children.LastIndexOf(this) == this.children.Count - 1) ? (this.children.Count - 1) : this.children.Count;
				this.children.InsertRange(index, this.GetComponentsInHierarchy<MenuComponent>((MenuComponent cmp) => !this.children.Contains(cmp)));
			}
		}
		else if (this.data.autoDetectComponents)
		{
			// Moves this component to the end of the list: a hierarchy of [self, A, B] becomes [A,
			// B, self].
			this.children = this.GetComponentsInHierarchy<MenuComponent>();
			int selfIndex = this.children.IndexOf(this);
			if (selfIndex >= 0)
			{
				this.children.RemoveAt(selfIndex);
			}
			this.children.Add(this);
		}
		else
		{
			this.children = new List<MenuComponent>();
		}
		// Drops empty slots, such as unassigned entries in the custom order array.
		this.children.RemoveAll((MenuComponent obj) => obj == null);
		// Reversing makes registration run from last to first: [A, B, self] becomes [self, B, A],
		// so at priority 5 self gets 5, B gets 4 and A gets 3.
		this.children.Reverse();
	}

	private void PreventDependentChildrenInputRegistry()
	{
		// The walk below marks this component too, so its own previous flag is restored
		// afterwards; only the components it reaches stay blocked.
		bool wasPreventingRegistration = this.preventInputRegistration;
		this.ignore.Clear();
		this.PreventInputRegistry_Internal(ref this.ignore);
		this.preventInputRegistration = wasPreventingRegistration;
	}

	private void PreventInputRegistry_Internal(ref List<MenuComponent> processed)
	{
		if (processed.Contains(this))
		{
			return;
		}
		processed.Add(this);
		this.preventInputRegistration = true;
		if (this.isOrderDependent)
		{
			if (this.children == null)
			{
				this.RefreshChildComponents();
			}
			for (int i = 0; i < this.children.Count; i++)
			{
				this.children[i].PreventInputRegistry_Internal(ref processed);
			}
		}
	}

	private void RegisterAllToInput()
	{
		this.ignore.Clear();
		int inputPriority = this.GetInputPriority();
		this.RegisterAllRecursively_Internal(ref inputPriority, ref this.ignore);
	}

	private void RegisterAllRecursively_Internal(ref int priority, ref List<MenuComponent> processed)
	{
		if (processed.Contains(this))
		{
			return;
		}
		processed.Add(this);
		if (this.isOrderDependent)
		{
			if (this.children == null)
			{
				this.RefreshChildComponents();
			}
			// When this component is in its own list, it registers itself at its position in the
			// list instead of recursing into itself.
			int selfIndex = this.children.IndexOf(this);
			for (int i = 0; i < this.children.Count; i++)
			{
				if (selfIndex >= 0 && i == selfIndex)
				{
					// Post-decrement hands out the current priority and lowers the shared counter
					// for the next component in the walk.
					this.Wrapper_RegisterInput_Internal(priority--);
				}
				else
				{
					this.children[i].RegisterAllRecursively_Internal(ref priority, ref processed);
				}
			}
			return;
		}
		this.Wrapper_RegisterInput_Internal(priority--);
	}

	private void UnregisterAllFromInput()
	{
		this.ignore.Clear();
		this.UnregisterAllRecursively_Internal(ref this.ignore);
	}

	private void UnregisterAllRecursively_Internal(ref List<MenuComponent> processed)
	{
		if (processed.Contains(this))
		{
			return;
		}
		processed.Add(this);
		// Unregisters this component, then walks its children, building the list on demand if
		// Awake has not built it yet.
		this.UnregisterFromInput();
		if (this.isOrderDependent)
		{
			if (this.children == null)
			{
				this.RefreshChildComponents();
			}
			for (int i = 0; i < this.children.Count; i++)
			{
				this.children[i].UnregisterAllRecursively_Internal(ref processed);
			}
		}
	}

	protected const int DEFAULT_OWNER_PLAYER_ID = 0;

	private const int MIN_AUTO_INPUT_PRIORITY = -100000;

	public OrderDependentComponentData data;
	private int inputPriority;
	/// <summary>
	/// Marks inputPriority as final, so GetInputPriority returns it instead of searching the
	/// listeners again.
	/// </summary>
	private bool wasInputPrioritySet;
	internal bool isOrderDependent;
	private bool autoRegisterForInput;
	private bool preventInputRegistration;
	/// <summary>
	/// Tracks whether listeners are live, so SetInputPriority knows to register again.
	/// </summary>
	private bool wasRegisteredToInput;
	private List<MenuComponent> children;
	/// <summary>
	/// Visited list reused by each recursive walk; it is cleared at the start of every walk.
	/// </summary>
	private List<MenuComponent> ignore;
}
