/*
 * Routes each local player's input, every update tick, to static callback lists that are ordered
 * by priority. Five static registries hold the callbacks: pre-loop, post-loop, axis, button, and
 * single-button (keyed by input name). Each registration is inserted so its list stays in
 * ascending priority order. Instances hold a poller and axis/button event state for each engaged
 * player. On every tick OnUpdate refreshes each player's inputs and then fires, in order, the
 * pre-update callbacks, the single-button callbacks gathered during the button refresh, the global
 * axis and button callbacks, and the post-update callbacks. Stop, SetMaximumPriority and event
 * consumption can each cut that dispatch short. Rewired controller connect and disconnect
 * notifications re-enable maps and raise static events.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TelmeTra
{
	/// <summary>
	/// Subclasses only decide which axis and button declarations exist, through GetAxisInputs and
	/// GetButtonInputs; polling, ordering and dispatch all happen here.
	/// </summary>
	public abstract class InputController
	{
		/// <summary>
		/// Snapshot of one player's tick, built once per player in OnUpdate and handed unchanged to
		/// both the pre-update and post-update callbacks.
		/// </summary>
		public class InputLoopEventData
		{
			public InputLoopEventData(InputPoller input, bool axisChanged, AxisInputEvent axis, bool buttonChanged, ButtonInputEvent button)
			{
				rawInput = input;
				axisesChanged = axisChanged;
				axises = axis;
				buttonsChanged = buttonChanged;
				buttons = button;
			}

			public InputPoller rawInput { get; private set; }
			public bool axisesChanged { get; private set; }
			public AxisInputEvent axises { get; private set; }
			public bool buttonsChanged { get; private set; }
			public ButtonInputEvent buttons { get; private set; }

			/// <summary>
			/// FireAxisEvent, FireButtonEvent and FireSingleButtonEvent stop dispatching once their
			/// event reports full consumption, so a true result here means at least one later stage
			/// will be cut short.
			/// </summary>
			public bool WasAnyEventFullyConsumed()
			{
				return axises.wasFullyConsumed
					|| buttons.wasFullyConsumed;
			}

			/// <summary>
			/// Forwards the same mask and flags to both the axis and the button event, so a single
			/// call consumes both kinds of input for this player.
			/// </summary>
			public void FullyConsume(int inputCategoriesMask = DEFAULT_CONSUMPTION_MASK, bool consumeAxesUntilReset = DEFAULT_CONSUME_AXES_UNTIL_RESET,
				bool consumeButtonsUntilReset = DEFAULT_CONSUME_BUTTONS_UNTIL_RESET, bool flagIndividually = DEFAULT_FLAG_INDIVIDUALLY)
			{
				axises.ConsumeAllInputs(inputCategoriesMask, consumeAxesUntilReset, consumeButtonsUntilReset, flagIndividually);
				buttons.ConsumeAllInputs(inputCategoriesMask, consumeAxesUntilReset, consumeButtonsUntilReset, flagIndividually);
			}

			/// <summary>
			/// Same forwarding as FullyConsume, but to the variant that also asks each event to
			/// skip its next update.
			/// </summary>
			public void FullyConsumeAndSkipNextUpdate(int inputCategoriesMask = DEFAULT_CONSUMPTION_MASK, bool consumeAxesUntilReset = DEFAULT_CONSUME_AXES_UNTIL_RESET,
				bool consumeButtonsUntilReset = DEFAULT_CONSUME_BUTTONS_UNTIL_RESET, bool flagIndividually = DEFAULT_FLAG_INDIVIDUALLY)
			{
				axises.ConsumeAllInputsAndSkipNextUpdate(inputCategoriesMask, consumeAxesUntilReset, consumeButtonsUntilReset, flagIndividually);
				buttons.ConsumeAllInputsAndSkipNextUpdate(inputCategoriesMask, consumeAxesUntilReset, consumeButtonsUntilReset, flagIndividually);
			}
		}

		/// <summary>
		/// Defaults shared by the optional parameters of FullyConsume and
		/// FullyConsumeAndSkipNextUpdate.
		/// </summary>
		public const bool DEFAULT_CONSUME_AXES_UNTIL_RESET = false;
		public const bool DEFAULT_CONSUME_BUTTONS_UNTIL_RESET = true;
		public const bool DEFAULT_FLAG_INDIVIDUALLY = false;
		/// <summary>
		/// All bits of -1 are set, so every category bit that OnUpdate builds with 1 &lt;&lt;
		/// category is included.
		/// </summary>
		public const int DEFAULT_CONSUMPTION_MASK = -1;	// -1 means everything

		/// <summary>
		/// Raised once at the start and once at the end of every OnUpdate of any instance,
		/// including ticks skipped through skipNextUpdate.
		/// </summary>
		public static event Action<InputController> onPreInputUpdateLoop;
		public static event Action<InputController> onPostInputUpdateLoop;

		/// <summary>
		/// Each of these carries the local player id together with that player's poller; only
		/// players whose poller is a RewiredInputPoller are reported.
		/// </summary>
		public static event Action<int, RewiredInputPoller> onControllerConnected;
		public static event Action<int, RewiredInputPoller> onControllerDisconnected;
		public static event Action<int, RewiredInputPoller> onAllControllersDisconnected;

		/// <summary>
		/// Each list is kept in ascending priority order by its Register method, so dispatch runs
		/// lower priority values first and can stop at the first entry above maxPriority.
		/// </summary>
		private static List<RegisteredCallback<InputLoopEventData>> s_PreUpdate = new List<RegisteredCallback<InputLoopEventData>>();
		private static List<RegisteredCallback<InputLoopEventData>> s_PostUpdate = new List<RegisteredCallback<InputLoopEventData>>();

		private static List<RegisteredCallback<AxisInputEvent>> s_AxisListeners = new List<RegisteredCallback<AxisInputEvent>>();
		private static List<RegisteredCallback<ButtonInputEvent>> s_ButtonListeners = new List<RegisteredCallback<ButtonInputEvent>>();

		/// <summary>
		/// One priority-ordered list per input name; OnButtonInputChanged looks up the list using
		/// the changed button's name.
		/// </summary>
		private static MultiMap<string, RegisteredCallback<SingleButtonInputEvent>> s_SingleButtonListeners =
			new MultiMap<string, RegisteredCallback<SingleButtonInputEvent>>();

		/// <summary>
		/// Inserts before the first entry whose priority is greater or equal, so among equal
		/// priorities the newest registration runs first. For example, with priorities [0, 5, 10],
		/// registering 5 gives index 1 and the list [0, 5new, 5, 10]. Registering 20 makes
		/// FindIndex return -1, so the entry is appended. A playerId of -1 means the callback runs
		/// for every player.
		/// </summary>
		public static void RegisterToPreInputUpdate(Action<InputLoopEventData> callback, int priority = 0, int playerId = -1)
		{
			int index = s_PreUpdate.Count < 1 ? 0 : s_PreUpdate.FindIndex(obj => obj.priority >= priority);
			if (index < 0) index = s_PreUpdate.Count;

			s_PreUpdate.Insert(index, new RegisteredCallback<InputLoopEventData>(priority, playerId, callback));
		}

		/// <summary>
		/// Compares delegates by equality and removes every matching registration, whatever its
		/// priority or player.
		/// </summary>
		public static void UnregisterFromPreInputUpdate(Action<InputLoopEventData> callback)
		{
			s_PreUpdate.RemoveAll(obj => obj.callback == callback);
		}

		/// <summary>
		/// Because the list is sorted, the first and last entries give the range. An empty list
		/// yields false and zeros.
		/// </summary>
		public static bool GetPreInputUpdatePriorities(out int lowest, out int highest)
		{
			if (s_PreUpdate.Count > 0)
			{
				lowest = s_PreUpdate[0].priority;
				highest = s_PreUpdate[s_PreUpdate.Count - 1].priority;
				return true;
			}

			lowest = 0;
			highest = 0;
			return false;
		}

		/// <summary>
		/// The predicate receives (localPlayerId, priority). Scanning the ascending list from the
		/// front means the first match holds the lowest matching priority. When nothing matches,
		/// the result is false and the out value keeps FindIndex's -1.
		/// </summary>
		public static bool GetPreInputUpdateLowestPriority(Func<int, int, bool> predicate, out int lowest)
		{
			if (s_PreUpdate.Count > 0)
			{
				if (predicate != null)
				{
					lowest = s_PreUpdate.FindIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (lowest >= 0)
					{
						lowest = s_PreUpdate[lowest].priority;
						return true;
					}

					return false;
				}

				lowest = s_PreUpdate[0].priority;
				return true;
			}

			lowest = 0;
			return false;
		}

		/// <summary>
		/// Mirror of the lowest-priority lookup: FindLastIndex scans from the end, so its first
		/// match is the highest matching priority.
		/// </summary>
		public static bool GetPreInputUpdateHighestPriority(Func<int, int, bool> predicate, out int highest)
		{
			if (s_PreUpdate.Count > 0)
			{
				if (predicate != null)
				{
					highest = s_PreUpdate.FindLastIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (highest >= 0)
					{
						highest = s_PreUpdate[highest].priority;
						return true;
					}

					return false;
				}

				highest = s_PreUpdate[s_PreUpdate.Count - 1].priority;
				return true;
			}

			highest = 0;
			return false;
		}

		/// <summary>
		/// Same insertion scheme as RegisterToPreInputUpdate, applied to the post-update list.
		/// </summary>
		public static void RegisterToPostInputUpdate(Action<InputLoopEventData> callback, int priority = 0, int playerId = -1)
		{
			int index = s_PostUpdate.Count < 1 ? 0 : s_PostUpdate.FindIndex(obj => obj.priority >= priority);
			if (index < 0) index = s_PostUpdate.Count;

			s_PostUpdate.Insert(index, new RegisteredCallback<InputLoopEventData>(priority, playerId, callback));
		}

		public static void UnregisterFromPostInputUpdate(Action<InputLoopEventData> callback)
		{
			s_PostUpdate.RemoveAll(obj => obj.callback == callback);
		}

		/// <summary>
		/// Reads the first and last entries of the sorted post-update list, returning false and
		/// zeros when it is empty.
		/// </summary>
		public static bool GetPostInputUpdatePriorities(out int lowest, out int highest)
		{
			if (s_PostUpdate.Count > 0)
			{
				lowest = s_PostUpdate[0].priority;
				highest = s_PostUpdate[s_PostUpdate.Count - 1].priority;
				return true;
			}

			lowest = 0;
			highest = 0;
			return false;
		}

		/// <summary>
		/// Same predicate lookup as GetPreInputUpdateLowestPriority, on the post-update list.
		/// </summary>
		public static bool GetPostInputUpdateLowestPriority(Func<int, int, bool> predicate, out int lowest)
		{
			if (s_PostUpdate.Count > 0)
			{
				if (predicate != null)
				{
					lowest = s_PostUpdate.FindIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (lowest >= 0)
					{
						lowest = s_PostUpdate[lowest].priority;
						return true;
					}

					return false;
				}

				lowest = s_PostUpdate[0].priority;
				return true;
			}

			lowest = 0;
			return false;
		}

		/// <summary>
		/// Same predicate lookup as GetPreInputUpdateHighestPriority, on the post-update list.
		/// </summary>
		public static bool GetPostInputUpdateHighestPriority(Func<int, int, bool> predicate, out int highest)
		{
			if (s_PostUpdate.Count > 0)
			{
				if (predicate != null)
				{
					highest = s_PostUpdate.FindLastIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (highest >= 0)
					{
						highest = s_PostUpdate[highest].priority;
						return true;
					}

					return false;
				}

				highest = s_PostUpdate[s_PostUpdate.Count - 1].priority;
				return true;
			}

			highest = 0;
			return false;
		}

		/// <summary>
		/// Same sorted insertion; these callbacks receive the player's AxisInputEvent from
		/// FireAxisEvent.
		/// </summary>
		public static void RegisterToAxisEvent(Action<AxisInputEvent> callback, int priority = 0, int playerId = -1)
		{
			int index = s_AxisListeners.Count < 1 ? 0 : s_AxisListeners.FindIndex(obj => obj.priority >= priority);
			if (index < 0) index = s_AxisListeners.Count;

			s_AxisListeners.Insert(index, new RegisteredCallback<AxisInputEvent>(priority, playerId, callback));
		}

		public static void UnregisterFromAxisEvent(Action<AxisInputEvent> callback)
		{
			s_AxisListeners.RemoveAll(obj => obj.callback == callback);
		}

		public static bool GetAxisEventPriorities(out int lowest, out int highest)
		{
			if (s_AxisListeners.Count > 0)
			{
				lowest = s_AxisListeners[0].priority;
				highest = s_AxisListeners[s_AxisListeners.Count - 1].priority;
				return true;
			}

			lowest = 0;
			highest = 0;
			return false;
		}

		public static bool GetAxisEventLowestPriority(Func<int, int, bool> predicate, out int lowest)
		{
			if (s_AxisListeners.Count > 0)
			{
				if (predicate != null)
				{
					lowest = s_AxisListeners.FindIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (lowest >= 0)
					{
						lowest = s_AxisListeners[lowest].priority;
						return true;
					}

					return false;
				}

				lowest = s_AxisListeners[0].priority;
				return true;
			}

			lowest = 0;
			return false;
		}

		public static bool GetAxisEventHighestPriority(Func<int, int, bool> predicate, out int highest)
		{
			if (s_AxisListeners.Count > 0)
			{
				if (predicate != null)
				{
					highest = s_AxisListeners.FindLastIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (highest >= 0)
					{
						highest = s_AxisListeners[highest].priority;
						return true;
					}

					return false;
				}

				highest = s_AxisListeners[s_AxisListeners.Count - 1].priority;
				return true;
			}

			highest = 0;
			return false;
		}

		/// <summary>
		/// Same sorted insertion; these callbacks receive the player's ButtonInputEvent from
		/// FireButtonEvent.
		/// </summary>
		public static void RegisterToButtonEvents(Action<ButtonInputEvent> callback, int priority = 0, int playerId = -1)
		{
			int index = s_ButtonListeners.Count < 1 ? 0 : s_ButtonListeners.FindIndex(obj => obj.priority >= priority);
			if (index < 0) index = s_ButtonListeners.Count;

			s_ButtonListeners.Insert(index, new RegisteredCallback<ButtonInputEvent>(priority, playerId, callback));
		}

		public static void UnregisterFromButtonEvents(Action<ButtonInputEvent> callback)
		{
			s_ButtonListeners.RemoveAll(obj => obj.callback == callback);
		}

		public static bool GetButtonEventPriorities(out int lowest, out int highest)
		{
			if (s_ButtonListeners.Count > 0)
			{
				lowest = s_ButtonListeners[0].priority;
				highest = s_ButtonListeners[s_ButtonListeners.Count - 1].priority;
				return true;
			}

			lowest = 0;
			highest = 0;
			return false;
		}

		public static bool GetButtonEventLowestPriority(Func<int, int, bool> predicate, out int lowest)
		{
			if (s_ButtonListeners.Count > 0)
			{
				if (predicate != null)
				{
					lowest = s_ButtonListeners.FindIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (lowest >= 0)
					{
						lowest = s_ButtonListeners[lowest].priority;
						return true;
					}

					return false;
				}

				lowest = s_ButtonListeners[0].priority;
				return true;
			}

			lowest = 0;
			return false;
		}

		public static bool GetButtonEventHighestPriority(Func<int, int, bool> predicate, out int highest)
		{
			if (s_ButtonListeners.Count > 0)
			{
				if (predicate != null)
				{
					highest = s_ButtonListeners.FindLastIndex(obj => predicate(obj.localPlayerId, obj.priority));
					if (highest >= 0)
					{
						highest = s_ButtonListeners[highest].priority;
						return true;
					}

					return false;
				}

				highest = s_ButtonListeners[s_ButtonListeners.Count - 1].priority;
				return true;
			}

			highest = 0;
			return false;
		}

		/// <summary>
		/// A null or empty name is ignored. When the name has no list yet, AddValue stores the
		/// first registration. Otherwise the entry goes into the name's list ahead of the first
		/// entry with an equal or higher priority.
		/// </summary>
		public static void RegisterToSingleButtonEvent(string input, Action<SingleButtonInputEvent> callback, int priority = 0, int playerId = -1)
		{
			if (string.IsNullOrEmpty(input)) return;
			var registry = new RegisteredCallback<SingleButtonInputEvent>(priority, playerId, callback);

			List<RegisteredCallback<SingleButtonInputEvent>> values = s_SingleButtonListeners.GetValues(input);
			if (values == null)
			{
				s_SingleButtonListeners.AddValue(input, registry);
				return;
			}

			int index = values.Count < 1 ? 0 : values.FindIndex(obj => obj.priority >= priority);
			if (index < 0) index = values.Count;

			values.Insert(index, registry);
		}

		/// <summary>
		/// Removes the callback only from the named input's list; other names keep it.
		/// </summary>
		public static void UnregisterFromSingleButtonEvent(string input, Action<SingleButtonInputEvent> callback)
		{
			if (string.IsNullOrEmpty(input)) return;

			List<RegisteredCallback<SingleButtonInputEvent>> listeners = s_SingleButtonListeners.GetValues(input);
			if (listeners != null) listeners.RemoveAll(obj => obj.callback == callback);
		}

		/// <summary>
		/// Removes the callback from the lists of every input name.
		/// </summary>
		public static void UnregisterFromSingleButtonEvent(Action<SingleButtonInputEvent> callback)
		{
			s_SingleButtonListeners.RemoveAll((k, obj) => obj.callback == callback);
		}

		/// <summary>
		/// Uses the sorted list for one name; a null name, an unknown name or an empty list all
		/// give false and zeros.
		/// </summary>
		public static bool GetSingleButtonEventPriorities(string input, out int lowest, out int highest)
		{
			if (!string.IsNullOrEmpty(input))
			{
				List<RegisteredCallback<SingleButtonInputEvent>> listeners = s_SingleButtonListeners.GetValues(input);
				if (listeners != null && listeners.Count > 0)
				{
					lowest = listeners[0].priority;
					highest = listeners[listeners.Count - 1].priority;
					return true;
				}
			}

			lowest = 0;
			highest = 0;
			return false;
		}

		/// <summary>
		/// Combines every name's list, taking the smallest first priority and the largest last
		/// priority. For example, lists [1, 4] and [-2, 3] give lowest -2 and highest 4.
		/// </summary>
		public static bool GetSingleButtonEventPriorities(out int lowest, out int highest)
		{
			// Sentinels start at the opposite extremes, so the first non-empty list replaces both.
			lowest = int.MaxValue;
			highest = int.MinValue;
			bool wasChanged = false;

			foreach (var kvp in s_SingleButtonListeners)
			{
				if (kvp.Value != null && kvp.Value.Count > 0)
				{
					wasChanged = true;
					// Data is already sorted in order of priority, so the lowest and highest priority will always be in the first
					// and last items of this list
					int first = kvp.Value[0].priority;
					int last = kvp.Value[kvp.Value.Count - 1].priority;

					if (first < lowest) lowest = first;
					if (last > highest) highest = last;
				}
			}

			// No non-empty list was seen, so the sentinels are swapped back to zeros before
			// returning false.
			if (wasChanged) return true;
			lowest = 0;
			highest = 0;
			return false;
		}

		/// <summary>
		/// Per-name version of the lowest-priority lookup. When the predicate matches nothing, it
		/// returns false with lowest left at -1.
		/// </summary>
		public static bool GetSingleButtonEventLowestPriority(string input, Func<int, int, bool> predicate, out int lowest)
		{
			if (!string.IsNullOrEmpty(input))
			{
				List<RegisteredCallback<SingleButtonInputEvent>> listeners = s_SingleButtonListeners.GetValues(input);
				if (listeners != null && listeners.Count > 0)
				{
					if (predicate != null)
					{
						lowest = listeners.FindIndex(obj => predicate(obj.localPlayerId, obj.priority));
						if (lowest >= 0)
						{
							lowest = listeners[lowest].priority;
							return true;
						}

						return false;
					}

					lowest = listeners[0].priority;
					return true;
				}
			}

			lowest = 0;
			return false;
		}

		/// <summary>
		/// Per-name version of the highest-priority lookup, scanning from the end with
		/// FindLastIndex.
		/// </summary>
		public static bool GetSingleButtonEventHighestPriority(string input, Func<int, int, bool> predicate, out int highest)
		{
			if (!string.IsNullOrEmpty(input))
			{
				List<RegisteredCallback<SingleButtonInputEvent>> listeners = s_SingleButtonListeners.GetValues(input);
				if (listeners != null && listeners.Count > 0)
				{
					if (predicate != null)
					{
						highest = listeners.FindLastIndex(obj => predicate(obj.localPlayerId, obj.priority));
						if (highest >= 0)
						{
							highest = listeners[highest].priority;
							return true;
						}

						return false;
					}

					highest = listeners[listeners.Count - 1].priority;
					return true;
				}
			}

			highest = 0;
			return false;
		}

		/// <summary>
		/// The predicate also receives the input name. The first match in each ascending list is
		/// that list's lowest match, and the minimum over all lists is the result.
		/// </summary>
		public static bool GetSingleButtonEventLowestPriority(Func<string, int, int, bool> predicate, out int lowest)
		{
			lowest = int.MaxValue;
			bool foundAny = false;

			foreach (var kvp in s_SingleButtonListeners)
			{
				if (kvp.Value != null && kvp.Value.Count > 0)
				{
					if (predicate != null)
					{
						int index = kvp.Value.FindIndex(obj => predicate(kvp.Key, obj.localPlayerId, obj.priority));
						if (index >= 0)
						{
							foundAny = true;

							// Data is already sorted in order of priority, so the lowest and highest priority will always be in the first
							// and last items of this list
							if (kvp.Value[index].priority < lowest)
								lowest = kvp.Value[index].priority;
						}
					}
					else if (kvp.Value[0].priority < lowest)
					{
						foundAny = true;
						lowest = kvp.Value[0].priority;
					}
				}
			}

			if (!foundAny) lowest = 0;
			return foundAny;
		}

		/// <summary>
		/// The predicate also receives the input name. The last match in each list is that list's
		/// highest match, and the maximum over all lists is the result.
		/// </summary>
		public static bool GetSingleButtonEventHighestPriority(Func<string, int, int, bool> predicate, out int highest)
		{
			highest = int.MinValue;
			bool foundAny = false;

			foreach (var kvp in s_SingleButtonListeners)
			{
				if (kvp.Value != null && kvp.Value.Count > 0)
				{
					if (predicate != null)
					{
						int index = kvp.Value.FindLastIndex(obj => predicate(kvp.Key, obj.localPlayerId, obj.priority));
						if (index >= 0)
						{
							foundAny = true;

							// Data is already sorted in order of priority, so the lowest and highest priority will always be in the first
							// and last items of this list
							if (kvp.Value[index].priority > highest)
								highest = kvp.Value[index].priority;
						}
					}
					else if (kvp.Value[kvp.Value.Count - 1].priority > highest)
					{
						foundAny = true;
						highest = kvp.Value[kvp.Value.Count - 1].priority;
					}
				}
			}

			if (!foundAny) highest = 0;
			return foundAny;
		}

		/// <summary>
		/// One entry per engaged user, added by OnUserEngaged and removed by OnUserDiengaged;
		/// OnUpdate processes players in this list order.
		/// </summary>
		private List<RegisteredInput> inputPerPlayer = new List<RegisteredInput>();
		/// <summary>
		/// Scratch list refilled for each player during the button refresh, ordered by priority,
		/// then drained right after the pre-update callbacks.
		/// </summary>
		private List<SingleButtonInternalData> singleButtons = new List<SingleButtonInternalData>();
		/// <summary>
		/// Shared buffer that GetAxisInputs and then GetButtonInputs fill in turn while a user is
		/// being engaged.
		/// </summary>
		private List<SingleInputDeclaration> inputsBuffer = new List<SingleInputDeclaration>();

		/// <summary>
		/// Decides both which update hook drives OnUpdate and which clock GetTime and GetDeltaTime
		/// read.
		/// </summary>
		private bool isFixedUpdate;
		private bool stopEventsOnConsume;
		private bool fireButtonEventsEveryFrameWhenPressed;
		private bool fireAxisEventsEveryFrameWhenNonZero;
		private bool fireButtonsGlobalEventEveryFrame;
		private bool fireAxisesGlobalEventEveryFrame;

		/// <summary>
		/// Set by Stop; it is read and cleared at the start of the next OnUpdate, which then fires
		/// only the two static loop events.
		/// </summary>
		private bool skipNextUpdate;
		/// <summary>
		/// Cleared at the start of each OnUpdate and checked before every callback, so setting it
		/// from inside a callback halts the rest of that tick for all remaining players.
		/// </summary>
		private bool stopCurrentUpdate;

		/// <summary>
		/// Reset at the start of each OnUpdate, so a limit set by SetMaximumPriority only applies
		/// to what remains of the current tick.
		/// </summary>
		private bool isMaxPrioritySet;
		private int maxPriority;

		/// <summary>
		/// Implementations fill the buffer with declarations; they are called once per engaged
		/// user, not once per tick.
		/// </summary>
		protected abstract void GetAxisInputs(ref List<SingleInputDeclaration> buffer);
		protected abstract void GetButtonInputs(ref List<SingleInputDeclaration> buffer);

		/// <summary>
		/// In fixed mode, OnUpdate runs from FixedUpdate, and the Update hook calls
		/// OnUpdateIfTimeScale0 so input is still polled while Unity pauses FixedUpdate at a time
		/// scale of zero. The main user is engaged immediately, so that player exists before the
		/// first tick.
		/// </summary>
		protected InputController(bool isFixedUpdate = true, bool stopEventsOnConsume = true,
								   bool fireButtonEventsEveryFrameWhenPressed = true, bool fireAxisEventsEveryFrameWhenNonZero = true,
								   bool fireButtonsGlobalEventEveryFrame = false, bool fireAxisesGlobalEventEveryFrame = true)
		{
			this.isFixedUpdate = isFixedUpdate;
			this.stopEventsOnConsume = stopEventsOnConsume;
			this.fireButtonEventsEveryFrameWhenPressed = fireButtonEventsEveryFrameWhenPressed;
			this.fireAxisEventsEveryFrameWhenNonZero = fireAxisEventsEveryFrameWhenNonZero;
			this.fireButtonsGlobalEventEveryFrame = fireButtonsGlobalEventEveryFrame;
			this.fireAxisesGlobalEventEveryFrame = fireAxisesGlobalEventEveryFrame;
			skipNextUpdate = false;

			GameUpdate.WaitForInit(obj =>
			{
				if (this.isFixedUpdate)
				{
					obj.onFixedUpdate += OnUpdate;
					obj.onUpdate += OnUpdateIfTimeScale0;
				}
				else obj.onUpdate += OnUpdate;
			});

			ReInput.ControllerConnectedEvent += OnControllerConnected;
			ReInput.ControllerDisconnectedEvent += OnControllerDisconnected;
			CrossPlatformUser.onUserEngaged += OnUserEngaged;
			CrossPlatformUser.onUserDisengaged += OnUserDiengaged;

			OnUserEngaged(CrossPlatformUser.MainUser);
		}

		/// <summary>
		/// Detaches from both update events whatever the mode, since removing a handler that was
		/// never added leaves an event unchanged.
		/// </summary>
		~InputController()
		{
			if (Singletons.gameUpdate != null)
			{
				Singletons.gameUpdate.onFixedUpdate -= OnUpdate;
				Singletons.gameUpdate.onUpdate -= OnUpdate;
				Singletons.gameUpdate.onUpdate -= OnUpdateIfTimeScale0;
			}

			ReInput.ControllerConnectedEvent -= OnControllerConnected;
			ReInput.ControllerDisconnectedEvent -= OnControllerDisconnected;
			CrossPlatformUser.onUserEngaged -= OnUserEngaged;
			CrossPlatformUser.onUserDisengaged -= OnUserDiengaged;
		}

		public bool IsFixedUpdate()
		{
			return isFixedUpdate;
		}

		/// <summary>
		/// Fixed mode reads Time.fixedTime and other modes read Time.time; this value is passed to
		/// RefreshAllInputs on every tick.
		/// </summary>
		public float GetTime()
		{
			return isFixedUpdate ? Time.fixedTime : Time.time;
		}

		/// <summary>
		/// Fixed mode returns 0 when the time scale is within 0.001 of zero and Time.fixedDeltaTime
		/// otherwise; non-fixed mode returns Time.deltaTime.
		/// </summary>
		public float GetDeltaTime()
		{
			return isFixedUpdate ? LightfallUtilities.IsApproxEqual(Time.timeScale, 0f, 0.001f) ? 0 : Time.fixedDeltaTime : Time.deltaTime;
		}

		/// <summary>
		/// An unknown player id gets a new RewiredInputPoller that is not stored, so each such call
		/// creates a fresh one.
		/// </summary>
		public InputPoller GetRawInput(int playerId = 0)
		{
			int index = inputPerPlayer.FindIndex(obj => obj.localPlayerId == playerId);
			if (index >= 0) return inputPerPlayer[index].input;
			return new RewiredInputPoller(playerId);
		}

		/// <summary>
		/// Pollers that are not a RewiredInputPoller, and so fail the as-cast, get keyboard/mouse
		/// mode with Default layouts and categories.
		/// </summary>
		public InputLayoutData GetInputLayout(int playerId = 0)
		{
			RewiredInputPoller input = GetRawInput(playerId) as RewiredInputPoller;

			InputLayoutData layout = new InputLayoutData();
			if (input != null)
			{
				layout.mode = input.inputMode;
				layout.joystickLayout = input.currentJoystickLayout;
				layout.joystickMapCategory = input.currentInputMap;
				layout.keyboardLayout = input.currentKeyboardLayout;
				layout.keyboardMapCategory = input.currentInputMap;
			}
			else
			{
				layout.mode = EInputMode.KeyboardMouse;
				layout.joystickLayout = EJoystickInputLayout.Default;
				layout.joystickMapCategory = EInputMapCategory.Default;
				layout.keyboardLayout = EKeyboardInputLayout.Default;
				layout.keyboardMapCategory = EInputMapCategory.Default;
			}

			return layout;
		}

		/// <summary>
		/// Falls back to KeyboardMouse for players with no registration instead of creating a
		/// poller.
		/// </summary>
		public EInputMode GetInputMode(int playerId = 0)
		{
			int index = inputPerPlayer.FindIndex(obj => obj.localPlayerId == playerId);
			if (index >= 0) return inputPerPlayer[index].input.inputMode;
			return EInputMode.KeyboardMouse;
		}

		/// <summary>
		/// Only ever sets flags; OnUpdate is what clears them. Stop(true, false) ends the current
		/// tick, and Stop(false, true) affects only the next one.
		/// </summary>
		public void Stop(bool stopCurrentUpdate = true, bool skipNextUpdate = true)
		{
			if (stopCurrentUpdate) this.stopCurrentUpdate = true;
			if (skipNextUpdate) this.skipNextUpdate = true;
		}

		/// <summary>
		/// Because the lists are ascending, dispatch breaks at the first callback whose priority is
		/// above max.
		/// </summary>
		public void SetMaximumPriority(int max)
		{
			isMaxPrioritySet = true;
			maxPriority = max;
		}

		/// <summary>
		/// Keeps the poller's current map category and changes only the keyboard layout.
		/// </summary>
		public void SetInputLayout(EKeyboardInputLayout keyboard, int playerId = 0)
		{
			InputPoller input = GetRawInput(playerId);
			input.SetInputCategoryAndLayout(input.currentInputMap, keyboard);
		}

		/// <summary>
		/// Keeps the poller's current map category and changes only the joystick layout.
		/// </summary>
		public void SetInputLayout(EJoystickInputLayout joystick, int playerId = 0)
		{
			InputPoller input = GetRawInput(playerId);
			input.SetInputCategoryAndLayout(input.currentInputMap, joystick);
		}

		/// <summary>
		/// Each event is built right after its own fill of the shared buffer. A user engaged twice
		/// gets a second registration, because nothing checks for an existing one.
		/// </summary>
		private void OnUserEngaged(CrossPlatformUser user)
		{
			if (!user.IsValidSafe()) return;

			RewiredInputPoller input = new RewiredInputPoller(user.GetLocalPlayerId());
			GetAxisInputs(ref inputsBuffer);
			AxisInputEvent axis = new AxisInputEvent(user.GetLocalPlayerId(), inputsBuffer);
			GetButtonInputs(ref inputsBuffer);
			ButtonInputEvent button = new ButtonInputEvent(user.GetLocalPlayerId(), inputsBuffer);
			inputPerPlayer.Add(new RegisteredInput(user.GetLocalPlayerId(), input, axis, button));
		}

		/// <summary>
		/// Removes every registration carrying that user's local player id.
		/// </summary>
		private void OnUserDiengaged(CrossPlatformUser user)
		{
			if (user == null) return;
			inputPerPlayer.RemoveAll(obj => obj.localPlayerId == user.GetLocalPlayerId());
		}

		/// <summary>
		/// A known player returns true with the stored objects. Otherwise it returns false with
		/// new, empty placeholders, so none of the out values is left null.
		/// </summary>
		public bool GetRawData(int playerId, out InputPoller poller, out AxisInputEvent axes, out ButtonInputEvent buttons)
		{
			for (int i = 0; i < inputPerPlayer.Count; i++)
			{
				if (inputPerPlayer[i].localPlayerId == playerId)
				{
					poller = inputPerPlayer[i].input;
					axes = inputPerPlayer[i].axis;
					buttons = inputPerPlayer[i].button;
					return true;
				}
			}

			poller = new RewiredInputPoller(playerId);
			axes = new AxisInputEvent(playerId, new List<SingleInputDeclaration>(0));
			buttons = new ButtonInputEvent(playerId, new List<SingleInputDeclaration>(0));
			return false;
		}

		/// <summary>
		/// Runs the normal update only when the time scale is within 0.001 of zero, which covers
		/// the ticks FixedUpdate does not deliver.
		/// </summary>
		private void OnUpdateIfTimeScale0(float deltaTime)
		{
			if (LightfallUtilities.IsApproxEqual(Time.timeScale, 0f, 0.001f)) OnUpdate(deltaTime);
		}

		/// <summary>
		/// Per-player order is: refresh, pre-update, single buttons, global axis and button events,
		/// post-update. The two static loop events bracket the whole tick.
		/// </summary>
		private void OnUpdate(float deltaTime)
		{
			// Both per-tick limits are cleared before anything else fires, so a Stop or a maximum
			// priority set in the previous tick never carries over.
			stopCurrentUpdate = false;
			isMaxPrioritySet = false;
			onPreInputUpdateLoop.SafeInvoke(this);

			// A skipped tick still raises both loop events, so listeners see a matched start/end
			// pair.
			if (skipNextUpdate)
			{
				skipNextUpdate = false;
				// Notify for completion
				onPostInputUpdateLoop.SafeInvoke(this);
				return;
			}

			// Axis and button events are sorted in order of priority when subscribed, no need to sort them here again
			for (int i = 0; i < inputPerPlayer.Count; i++)
			{
				if (stopCurrentUpdate) break;
				// One bit per map category; for example, a category value of 2 gives the mask 4.
				int inputMask = 1 << (int)inputPerPlayer[i].input.currentInputMap;

				// The button refresh below calls OnButtonInputChanged for each changed button, so
				// the list must be emptied first or the previous player's entries would fire
				// again.
				singleButtons.Clear();
				bool axisChanged = inputPerPlayer[i].axis.RefreshAllInputs(inputPerPlayer[i].input, inputMask, GetTime(),
					Time.unscaledTime, fireAxisEventsEveryFrameWhenNonZero, fireButtonEventsEveryFrameWhenPressed, null);
				bool buttonChanged = inputPerPlayer[i].button.RefreshAllInputs(inputPerPlayer[i].input, inputMask, GetTime(),
					Time.unscaledTime, fireAxisEventsEveryFrameWhenNonZero, fireButtonEventsEveryFrameWhenPressed, OnButtonInputChanged);

				InputLoopEventData data = new InputLoopEventData(inputPerPlayer[i].input, axisChanged, inputPerPlayer[i].axis,
					buttonChanged, inputPerPlayer[i].button);

				FirePreInputUpdate(data);

				// Process single button override events first so the singles have priority over the generic buttons
				for (int s = 0; s < singleButtons.Count; s++)
					FireSingleButtonEvent(singleButtons[s], inputPerPlayer[i].button);

				// With fireAxisesGlobalEventEveryFrame set (the constructor default), the axis
				// listeners run every tick even when nothing changed.
				if (axisChanged || fireAxisesGlobalEventEveryFrame) FireAxisEvent(inputPerPlayer[i].axis);
				if (buttonChanged || fireButtonsGlobalEventEveryFrame) FireButtonEvent(inputPerPlayer[i].button);

				FirePostInputUpdate(data);
			}

			onPostInputUpdateLoop.SafeInvoke(this);
		}

		/// <summary>
		/// Called during the button refresh. Every single-button registration for the changed
		/// button's name is queued. Each is placed after all queued entries of equal or lower
		/// priority, so ties keep arrival order. For example, queued [1, 3] plus a 3 gives [1, 3,
		/// 3new].
		/// </summary>
		private void OnButtonInputChanged(ButtonInputData input)
		{
			if (stopEventsOnConsume && input.wasConsumed) return;

			List<RegisteredCallback<SingleButtonInputEvent>> registry = s_SingleButtonListeners.GetValues(input.name);
			if (registry != null)
			{
				for (int i = 0; i < registry.Count; i++)
				{
					int index = singleButtons.FindIndex(obj => obj.callback.priority > registry[i].priority);
					if (index < 0) index = singleButtons.Count;

					singleButtons.Insert(index, new SingleButtonInternalData(input, registry[i]));
				}
			}
		}

		/// <summary>
		/// A negative player id matches every player; otherwise the id must match both the axis and
		/// the button event's player.
		/// </summary>
		private void FirePreInputUpdate(InputLoopEventData data)
		{
			for (int c = 0; c < s_PreUpdate.Count; c++)
			{
				if (stopCurrentUpdate) break;
				if (isMaxPrioritySet && s_PreUpdate[c].priority > maxPriority) break;
				if (s_PreUpdate[c].localPlayerId >= 0 && (s_PreUpdate[c].localPlayerId != data.axises.localPlayerId || s_PreUpdate[c].localPlayerId != data.buttons.localPlayerId)) continue;
				s_PreUpdate[c].callback.SafeInvoke(data);
			}
		}

		private void FirePostInputUpdate(InputLoopEventData data)
		{
			for (int c = 0; c < s_PostUpdate.Count; c++)
			{
				if (stopCurrentUpdate) break;
				if (isMaxPrioritySet && s_PostUpdate[c].priority > maxPriority) break;
				if (s_PostUpdate[c].localPlayerId >= 0 && (s_PostUpdate[c].localPlayerId != data.axises.localPlayerId || s_PostUpdate[c].localPlayerId != data.buttons.localPlayerId)) continue;
				s_PostUpdate[c].callback.SafeInvoke(data);
			}
		}

		/// <summary>
		/// Also stops once the axis event is fully consumed, so a callback that consumes everything
		/// hides the input from every later, higher-priority callback.
		/// </summary>
		private void FireAxisEvent(AxisInputEvent obj)
		{
			for (int c = 0; c < s_AxisListeners.Count; c++)
			{
				if (stopCurrentUpdate || obj.wasFullyConsumed) break;
				if (isMaxPrioritySet && s_AxisListeners[c].priority > maxPriority) break;
				if (s_AxisListeners[c].localPlayerId >= 0 && s_AxisListeners[c].localPlayerId != obj.localPlayerId) continue;
				s_AxisListeners[c].callback.SafeInvoke(obj);
			}
		}

		/// <summary>
		/// Same rules as FireAxisEvent, applied to the button event and the button listeners.
		/// </summary>
		private void FireButtonEvent(ButtonInputEvent obj)
		{
			for (int c = 0; c < s_ButtonListeners.Count; c++)
			{
				if (stopCurrentUpdate || obj.wasFullyConsumed) break;
				if (isMaxPrioritySet && s_ButtonListeners[c].priority > maxPriority) break;
				if (s_ButtonListeners[c].localPlayerId >= 0 && s_ButtonListeners[c].localPlayerId != obj.localPlayerId) continue;
				s_ButtonListeners[c].callback.SafeInvoke(obj);
			}
		}

		/// <summary>
		/// Each queued entry is checked on its own against the same limits as the list dispatchers,
		/// plus that particular button's own consumption when stopEventsOnConsume is set.
		/// </summary>
		private void FireSingleButtonEvent(SingleButtonInternalData obj, ButtonInputEvent ev)
		{
			if (stopCurrentUpdate || ev.wasFullyConsumed || (stopEventsOnConsume && obj.input.wasConsumed)) return;
			if (isMaxPrioritySet && obj.callback.priority > maxPriority) return;
			if (obj.callback.localPlayerId >= 0 && obj.callback.localPlayerId != ev.localPlayerId) return;
			obj.callback.callback.SafeInvoke(new SingleButtonInputEvent(ev.localPlayerId, obj.input, ev));
		}

		/// <summary>
		/// Only joysticks that are already assigned are handled. For each player owning one, every
		/// map on that controller is disabled, then the maps named after the current map category
		/// and joystick layout are enabled.
		/// </summary>
		protected virtual void OnControllerConnected(ControllerStatusChangedEventArgs obj)
		{
			bool isAssigned = ReInput.controllers.IsControllerAssigned(obj.controllerType, obj.controllerId);

			if (obj.controllerType == ControllerType.Joystick && isAssigned)
			{
				// Some things need to be reset when a controller is connected, and only if the protagonist gain the control of it
				for (int i = 0; i < inputPerPlayer.Count; i++)
				{
					if (!ReInput.controllers.IsControllerAssignedToPlayer(obj.controllerType, obj.controllerId, inputPerPlayer[i].localPlayerId))
						continue;

					RewiredInputPoller input = inputPerPlayer[i].input as RewiredInputPoller;
					if (input == null) continue;

					Rewired.Player player = ReInput.players.GetPlayer(inputPerPlayer[i].localPlayerId);

					player.controllers.maps.SetAllMapsEnabled(false, obj.controllerType, obj.controllerId);
					player.controllers.maps.SetMapsEnabled(true, player.controllers.GetController(obj.controllerType, obj.controllerId),
						input.currentInputMap.ToString(), input.currentJoystickLayout.ToString());

					onControllerConnected.SafeInvoke(inputPerPlayer[i].localPlayerId, input);
				}
			}
		}

		/// <summary>
		/// Checks every Rewired player, not only the one that lost the controller. In controller
		/// mode, a player with no enabled, connected controller other than keyboard, mouse or
		/// custom controllers gets onAllControllersDisconnected. In keyboard mode, the same event
		/// fires when the keyboard is missing, disconnected or disabled.
		/// </summary>
		protected virtual void OnControllerDisconnected(ControllerStatusChangedEventArgs obj)
		{
			for (int i = 0; i < inputPerPlayer.Count; i++)
			{
				RewiredInputPoller input = inputPerPlayer[i].input as RewiredInputPoller;
				if (input == null) continue;

				if (ReInput.controllers.IsControllerAssignedToPlayer(obj.controllerType, obj.controllerId, inputPerPlayer[i].localPlayerId))
					onControllerDisconnected.SafeInvoke(inputPerPlayer[i].localPlayerId, input);

				bool isControllerGamplay = inputPerPlayer[i].input.inputMode != EInputMode.KeyboardMouse;
				if (isControllerGamplay)
				{
					var enumerator = input.player.controllers.Controllers.GetEnumerator();
					if (enumerator != null)
					{
						int amountConnected = 0;

						while (enumerator.MoveNext())
						{
							if (enumerator.Current == null) continue;

							// Skip keyboard, mouse and custom controllers
							if (enumerator.Current.type == ControllerType.Keyboard || enumerator.Current.type == ControllerType.Mouse
								|| enumerator.Current.type == ControllerType.Custom) continue;

							if (enumerator.Current.enabled && enumerator.Current.isConnected)
								amountConnected++;
						}

						if (amountConnected <= 0)
							onAllControllersDisconnected.SafeInvoke(inputPerPlayer[i].localPlayerId, input);
					}
					else onAllControllersDisconnected.SafeInvoke(inputPerPlayer[i].localPlayerId, input);
				}
				else if (!input.player.controllers.hasKeyboard || !input.player.controllers.Keyboard.isConnected || !input.player.controllers.Keyboard.enabled)
					onAllControllersDisconnected.SafeInvoke(inputPerPlayer[i].localPlayerId, input);
			}
		}

		/// <summary>
		/// Ties a callback to its sort priority and player filter; a localPlayerId of -1, which the
		/// two-argument constructor supplies, means every player.
		/// </summary>
		private class RegisteredCallback<ParamType>
		{
			public int priority;
			public int localPlayerId;
			public Action<ParamType> callback;

			public RegisteredCallback(int priority, Action<ParamType> callback) : this(priority, -1, callback) { }
			public RegisteredCallback(int priority, int localPlayerId, Action<ParamType> callback)
			{
				this.priority = priority;
				this.localPlayerId = localPlayerId;
				this.callback = callback;
			}
		}

		/// <summary>
		/// Per-player state reused across ticks: the poller plus the axis and button events that
		/// RefreshAllInputs updates in place.
		/// </summary>
		private class RegisteredInput
		{
			public int localPlayerId;
			public InputPoller input;
			public AxisInputEvent axis;
			public ButtonInputEvent button;

			public RegisteredInput(int id, InputPoller input, AxisInputEvent axis, ButtonInputEvent button)
			{
				this.localPlayerId = id;
				this.input = input;
				this.axis = axis;
				this.button = button;
			}
		}

		/// <summary>
		/// Pairs one changed button with one single-button registration, so a button with several
		/// listeners produces several queued entries.
		/// </summary>
		private class SingleButtonInternalData
		{
			public ButtonInputData input;
			public RegisteredCallback<SingleButtonInputEvent> callback;

			public SingleButtonInternalData(ButtonInputData input, RegisteredCallback<SingleButtonInputEvent> callback)
			{
				this.input = input;
				this.callback = callback;
			}
		}
	}
}
