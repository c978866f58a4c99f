// Stand-in for Rewired (input plug-in): the input source, an API of this stand-in only (Rewired itself reads
// hardware). The start and the tests feed it; nothing is pressed unless fed.
//
//   InputSource.Set(string actionName, float value, int joystickId = -1)  value of an action (axis -1..1, button 0/1)
//                                                                         from the keyboard, or from that joystick
//   InputSource.Press(string actionName, int joystickId = -1)              Set(actionName, 1)
//   InputSource.Release(string actionName)                                 the action goes back to 0 on every controller
//   InputSource.ReleaseAll()                                               every action back to 0
//   InputSource.ConnectJoystick(string name, bool supportsVibration = true) -> joystick id; assigned to player 0,
//                                                                         raises ReInput.ControllerConnectedEvent
//   InputSource.DisconnectJoystick(int id)                                 raises ReInput.ControllerDisconnectedEvent
//   InputSource.Reset()                                                    no input, no joysticks, default maps
//
// Players latch the fed values at the start of each frame (Engine.FrameStarting), so a value set between two
// frames is seen from the next frame on. A press released before the next frame starts still counts as held for
// that one frame (a tap). The game's controller maps still apply: an action is read only while an enabled map of
// the feeding controller binds it (the Menus actions while the game is in menu mode, the Default ones in play).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static class InputSource
    {
        /// <summary>The values fed per action and controller, waiting for the next frame's latch.</summary>
        internal sealed class Feed
        {
            internal sealed class Entry
            {
                public string actionName;
                public Controller controller;
                public float value;
                /// <summary>The last non-zero value set since the previous latch, so a tap is not lost.</summary>
                public float tapValue;
                public bool changedSinceLatch;
                public int stamp;

                public float LatchedValue => value != 0f ? value : tapValue;
            }

            private readonly List<Entry> entries = new List<Entry>();
            private int nextStamp;

            public IEnumerable<Entry> Entries => entries;

            public void Set(string actionName, Controller controller, float value)
            {
                Entry entry = entries.Find(e => e.actionName == actionName && e.controller == controller);
                if (entry == null)
                {
                    entry = new Entry { actionName = actionName, controller = controller };
                    entries.Add(entry);
                }
                if (entry.value != value)
                {
                    entry.changedSinceLatch = true;
                    entry.stamp = ++nextStamp;
                }
                if (value != 0f)
                {
                    entry.tapValue = value;
                }
                entry.value = value;
            }

            public void SetAll(Predicate<Entry> match, float value)
            {
                foreach (Entry entry in entries)
                {
                    if (match(entry))
                    {
                        Set(entry.actionName, entry.controller, value);
                    }
                }
            }

            public void RemoveController(Controller controller)
            {
                entries.RemoveAll(e => e.controller == controller);
            }

            public void Clear()
            {
                entries.Clear();
            }

            public void OnLatched()
            {
                entries.RemoveAll(e => e.value == 0f && !e.changedSinceLatch);
                foreach (Entry entry in entries)
                {
                    entry.tapValue = 0f;
                    entry.changedSinceLatch = false;
                }
            }
        }

        internal static readonly Feed feed = new Feed();

        public static void Set(string actionName, float value, int joystickId = -1)
        {
            if (ReInput.mapping.GetAction(actionName) == null)
            {
                Debug.LogWarning("Rewired input source: no action named '" + actionName + "'.");
                return;
            }

            Controller controller;
            if (joystickId < 0)
            {
                controller = ReInput.Keyboard;
            }
            else
            {
                controller = ReInput.FindJoystick(joystickId);
                if (controller == null)
                {
                    Debug.LogWarning("Rewired input source: no joystick with id " + joystickId + " is connected.");
                    return;
                }
            }
            feed.Set(actionName, controller, value);
        }

        public static void Press(string actionName, int joystickId = -1)
        {
            Set(actionName, 1f, joystickId);
        }

        public static void Release(string actionName)
        {
            feed.SetAll(e => e.actionName == actionName, 0f);
        }

        public static void ReleaseAll()
        {
            feed.SetAll(e => true, 0f);
        }

        /// <summary>Connects a joystick (its name decides the game's controller kind: "Xbox", "DualShock"...); returns its id.</summary>
        public static int ConnectJoystick(string name, bool supportsVibration = true)
        {
            return ReInput.AddJoystick(name, supportsVibration).id;
        }

        public static void DisconnectJoystick(int id)
        {
            Joystick joystick = ReInput.FindJoystick(id);
            if (joystick == null)
            {
                Debug.LogWarning("Rewired input source: no joystick with id " + id + " is connected.");
                return;
            }
            feed.RemoveController(joystick);
            ReInput.RemoveJoystick(id);
        }

        /// <summary>Back to the state at start: nothing fed, no joysticks, the players' maps at their defaults.
        /// Subscribers of the ReInput events stay subscribed.</summary>
        public static void Reset()
        {
            feed.Clear();
            ReInput.ResetDevices();
        }
    }
}
