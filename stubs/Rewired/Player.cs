// Stand-in for Rewired (input plug-in): a player answers from the values that InputSource feeds, latched once
// per frame (on Engine.FrameStarting), through the controller maps the game has enabled.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    /// <summary>
    /// Keeps, for each configured action, this frame's value and the previous frame's, which Latch
    /// rebuilds once per frame from the feed entries of controllers this player owns, that are
    /// enabled and connected, and whose enabled maps bind the action. Every button, axis and Any
    /// query reads only those two stored values, so a value fed between latches shows up only after
    /// the next latch. ControllerHelper holds which controllers the player owns and which one was
    /// last active, and MapHelper decides which of their actions get through.
    /// </summary>
    public sealed class Player
    {
        /// <summary>One action's latched state: this frame's value and the previous frame's.</summary>
        private sealed class ActionState
        {
            public readonly InputAction action;
            public float value;
            public float prevValue;
            public float pressedAtUnscaledTime;

            public ActionState(InputAction action)
            {
                this.action = action;
            }

            public bool isPressed => value > 0f;
            public bool wasPressed => prevValue > 0f;
        }

        private readonly Dictionary<string, ActionState> states = new Dictionary<string, ActionState>(StringComparer.Ordinal);
        private readonly HashSet<string> reportedUnknownActions = new HashSet<string>(StringComparer.Ordinal);

        public int id { get; private set; }
        public ControllerHelper controllers { get; private set; }

        internal Player(int id)
        {
            this.id = id;
            controllers = new ControllerHelper();
            foreach (InputAction action in InputConfiguration.Actions)
            {
                states.Add(action.name, new ActionState(action));
            }
        }

        #region Buttons and axes

        public bool GetButton(string actionName)
        {
            ActionState state = GetState(actionName);
            return state != null && state.isPressed;
        }

        public bool GetButtonDown(string actionName)
        {
            ActionState state = GetState(actionName);
            return state != null && state.isPressed && !state.wasPressed;
        }

        public bool GetButtonUp(string actionName)
        {
            ActionState state = GetState(actionName);
            return state != null && !state.isPressed && state.wasPressed;
        }

        /// <summary>Seconds (unscaled) the button has been held, 0 when it is not held.</summary>
        public float GetButtonTimePressed(string actionName)
        {
            ActionState state = GetState(actionName);
            if (state == null || !state.isPressed)
            {
                return 0f;
            }
            return Time.unscaledTime - state.pressedAtUnscaledTime;
        }

        public float GetAxisRaw(string actionName)
        {
            ActionState state = GetState(actionName);
            return state != null ? state.value : 0f;
        }

        public float GetAxisRawPrev(string actionName)
        {
            ActionState state = GetState(actionName);
            return state != null ? state.prevValue : 0f;
        }

        /// <summary>The Any* queries look at Button actions only; moving an axis is not a button.</summary>
        public bool GetAnyButton()
        {
            foreach (ActionState state in states.Values)
            {
                if (state.action.type == InputActionType.Button && state.isPressed) return true;
            }
            return false;
        }

        public bool GetAnyButtonDown()
        {
            foreach (ActionState state in states.Values)
            {
                if (state.action.type == InputActionType.Button && state.isPressed && !state.wasPressed) return true;
            }
            return false;
        }

        public bool GetAnyButtonUp()
        {
            foreach (ActionState state in states.Values)
            {
                if (state.action.type == InputActionType.Button && !state.isPressed && state.wasPressed) return true;
            }
            return false;
        }

        private ActionState GetState(string actionName)
        {
            ActionState state;
            if (actionName != null && states.TryGetValue(actionName, out state))
            {
                return state;
            }
            // As Rewired does, an unknown action name is reported (here once per name) and reads as idle.
            if (reportedUnknownActions.Add(actionName ?? string.Empty))
            {
                Debug.LogError("Rewired: the action named '" + actionName + "' does not exist.");
            }
            return null;
        }

        #endregion

        #region Frame latch

        /// <summary>
        /// Called at the start of every frame: the previous values move back one frame and the fed values,
        /// seen through this player's enabled maps, become the current ones.
        /// </summary>
        internal void Latch(InputSource.Feed feed)
        {
            float now = Time.unscaledTime;
            Controller mostRecent = null;
            int mostRecentStamp = int.MinValue;

            foreach (ActionState state in states.Values)
            {
                state.prevValue = state.value;
                state.value = 0f;
            }

            foreach (InputSource.Feed.Entry entry in feed.Entries)
            {
                if (!controllers.Owns(entry.controller) || !entry.controller.enabled || !entry.controller.isConnected)
                {
                    continue;
                }

                float fed = entry.LatchedValue;
                if (fed == 0f)
                {
                    continue;
                }

                // The last active controller is the one whose input changed most recently.
                if (entry.changedSinceLatch && entry.stamp > mostRecentStamp)
                {
                    mostRecentStamp = entry.stamp;
                    mostRecent = entry.controller;
                }

                ActionState state;
                if (!states.TryGetValue(entry.actionName, out state) || !controllers.maps.Binds(entry.controller, entry.actionName))
                {
                    continue;
                }

                // Several controllers on one action: the strongest contribution wins.
                if (Math.Abs(fed) > Math.Abs(state.value))
                {
                    state.value = fed;
                }
            }

            foreach (ActionState state in states.Values)
            {
                if (state.isPressed && !state.wasPressed)
                {
                    state.pressedAtUnscaledTime = now;
                }
            }

            if (mostRecent != null)
            {
                controllers.lastActiveController = mostRecent;
            }
        }

        /// <summary>Back to a fresh player: nothing held, only the keyboard with its default maps.</summary>
        internal void ResetState(Keyboard keyboard)
        {
            foreach (ActionState state in states.Values)
            {
                state.value = 0f;
                state.prevValue = 0f;
            }
            controllers.Reset(keyboard);
        }

        #endregion

        /// <summary>The controllers assigned to a player, and their maps.</summary>
        public sealed class ControllerHelper
        {
            private readonly List<Controller> assigned = new List<Controller>();
            internal Controller lastActiveController;

            public MapHelper maps { get; private set; }

            internal ControllerHelper()
            {
                maps = new MapHelper();
            }

            public IEnumerable<Controller> Controllers => assigned.AsReadOnly();

            public bool hasKeyboard => Keyboard != null;

            public Keyboard Keyboard
            {
                get
                {
                    foreach (Controller controller in assigned)
                    {
                        if (controller is Keyboard keyboard) return keyboard;
                    }
                    return null;
                }
            }

            public Controller GetController(ControllerType controllerType, int controllerId)
            {
                return assigned.Find(c => c.type == controllerType && c.id == controllerId);
            }

            /// <summary>The controller that gave this player input most recently; null before any input.</summary>
            public Controller GetLastActiveController()
            {
                return lastActiveController != null && Owns(lastActiveController) ? lastActiveController : null;
            }

            internal bool Owns(Controller controller)
            {
                return assigned.Contains(controller);
            }

            internal void Assign(Controller controller)
            {
                if (!assigned.Contains(controller))
                {
                    assigned.Add(controller);
                    maps.LoadDefaultMaps(controller);
                }
            }

            internal void Reset(Keyboard keyboard)
            {
                foreach (Controller controller in assigned.ToArray())
                {
                    Unassign(controller);
                }
                Assign(keyboard);
            }

            internal void Unassign(Controller controller)
            {
                assigned.Remove(controller);
                maps.RemoveMaps(controller);
                if (lastActiveController == controller)
                {
                    lastActiveController = null;
                }
            }
        }

        /// <summary>
        /// The player's controller maps: one per controller, map category and layout of that controller's type.
        /// A fed action reaches the player only through an enabled map of its controller that binds the action.
        /// When a controller is assigned, its Default category / Default layout map starts enabled.
        /// </summary>
        public sealed class MapHelper
        {
            private sealed class ControllerMap
            {
                public Controller controller;
                public InputMapCategory category;
                public InputLayout layout;
                public bool enabled;
            }

            private readonly List<ControllerMap> mapsList = new List<ControllerMap>();

            internal MapHelper()
            {
            }

            /// <summary>Sets the maps of the given category and layout on every controller of that type; returns how many.</summary>
            public int SetMapsEnabled(bool state, ControllerType controllerType, string categoryName, string layoutName)
            {
                return SetMapsEnabled(state, controllerType, null, categoryName, layoutName);
            }

            /// <summary>Sets the maps of the given category and layout on one controller; returns how many.</summary>
            public int SetMapsEnabled(bool state, Controller controller, string categoryName, string layoutName)
            {
                if (controller == null)
                {
                    return 0;
                }
                return SetMapsEnabled(state, controller.type, controller, categoryName, layoutName);
            }

            public void SetAllMapsEnabled(bool state, ControllerType controllerType, int controllerId)
            {
                foreach (ControllerMap map in mapsList)
                {
                    if (map.controller.type == controllerType && map.controller.id == controllerId)
                    {
                        map.enabled = state;
                    }
                }
            }

            private int SetMapsEnabled(bool state, ControllerType controllerType, Controller only, string categoryName, string layoutName)
            {
                InputMapCategory category = InputConfiguration.GetMapCategory(categoryName);
                if (category == null)
                {
                    Debug.LogError("Rewired: no map category named '" + categoryName + "'.");
                    return 0;
                }
                InputLayout layout = InputConfiguration.GetLayout(controllerType, layoutName);
                if (layout == null)
                {
                    Debug.LogError("Rewired: no " + controllerType + " layout named '" + layoutName + "'.");
                    return 0;
                }

                int count = 0;
                foreach (ControllerMap map in mapsList)
                {
                    if (map.controller.type == controllerType && (only == null || map.controller == only)
                        && map.category == category && map.layout == layout)
                    {
                        map.enabled = state;
                        count++;
                    }
                }
                return count;
            }

            internal bool Binds(Controller controller, string actionName)
            {
                foreach (ControllerMap map in mapsList)
                {
                    if (map.enabled && map.controller == controller && Array.IndexOf(map.category.actionNames, actionName) >= 0)
                    {
                        return true;
                    }
                }
                return false;
            }

            internal void LoadDefaultMaps(Controller controller)
            {
                foreach (InputMapCategory category in InputConfiguration.MapCategories)
                {
                    foreach (InputLayout layout in InputConfiguration.GetLayouts(controller.type))
                    {
                        mapsList.Add(new ControllerMap
                        {
                            controller = controller,
                            category = category,
                            layout = layout,
                            enabled = category.id == 0 && layout.id == 0
                        });
                    }
                }
            }

            internal void RemoveMaps(Controller controller)
            {
                mapsList.RemoveAll(m => m.controller == controller);
            }
        }
    }
}
