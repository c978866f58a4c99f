// Stand-in for Rewired (input plug-in): the static entry point — one player (id 0) owning the keyboard and every
// joystick the input source connects, the input configuration, and the controller connect/disconnect events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        private static readonly Keyboard keyboard = new Keyboard();
        private static readonly List<Joystick> joysticks = new List<Joystick>();
        private static readonly List<Player> playerList = new List<Player>();
        private static int nextJoystickId;

        public static PlayerHelper players { get; private set; }
        public static ControllerHelper controllers { get; private set; }
        public static MappingHelper mapping { get; private set; }

        public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
        public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

        static ReInput()
        {
            players = new PlayerHelper();
            controllers = new ControllerHelper();
            mapping = new MappingHelper();

            var player = new Player(0);
            player.controllers.Assign(keyboard);
            playerList.Add(player);

            Engine.FrameStarting += Latch;
        }

        /// <summary>Once per frame, before any Update: every player takes the fed values as this frame's input.</summary>
        private static void Latch()
        {
            foreach (Player player in playerList)
            {
                player.Latch(InputSource.feed);
            }
            InputSource.feed.OnLatched();
        }

        internal static Keyboard Keyboard => keyboard;

        internal static Joystick FindJoystick(int id)
        {
            return joysticks.Find(j => j.id == id);
        }

        /// <summary>A new joystick is assigned to the first player, as Rewired's auto-assignment does.</summary>
        internal static Joystick AddJoystick(string name, bool supportsVibration)
        {
            var joystick = new Joystick(nextJoystickId++, name, supportsVibration);
            joysticks.Add(joystick);
            playerList[0].controllers.Assign(joystick);
            ControllerConnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(ControllerType.Joystick, joystick.id));
            return joystick;
        }

        /// <summary>The joystick is gone (from every player too) by the time the event is raised.</summary>
        internal static bool RemoveJoystick(int id)
        {
            Joystick joystick = FindJoystick(id);
            if (joystick == null)
            {
                return false;
            }
            joysticks.Remove(joystick);
            joystick.isConnected = false;
            foreach (Player player in playerList)
            {
                player.controllers.Unassign(joystick);
            }
            ControllerDisconnectedEvent?.Invoke(new ControllerStatusChangedEventArgs(ControllerType.Joystick, id));
            return true;
        }

        internal static void ResetDevices()
        {
            joysticks.Clear();
            nextJoystickId = 0;
            foreach (Player player in playerList)
            {
                player.ResetState(keyboard);
            }
        }

        public sealed class PlayerHelper
        {
            internal PlayerHelper()
            {
            }

            /// <summary>The player with this id, or null (with an error logged) when there is none.</summary>
            public Player GetPlayer(int playerId)
            {
                if (playerId >= 0 && playerId < playerList.Count)
                {
                    return playerList[playerId];
                }
                Debug.LogError("Rewired: no player with id " + playerId + ".");
                return null;
            }
        }

        public sealed class ControllerHelper
        {
            internal ControllerHelper()
            {
            }

            /// <summary>The connected controllers of one type (a new array each call).</summary>
            public Controller[] GetControllers(ControllerType controllerType)
            {
                switch (controllerType)
                {
                    case ControllerType.Keyboard:
                        return new Controller[] { keyboard };
                    case ControllerType.Joystick:
                        return joysticks.ToArray();
                    default:
                        return new Controller[0];
                }
            }

            public bool IsControllerAssigned(ControllerType controllerType, int controllerId)
            {
                foreach (Player player in playerList)
                {
                    if (player.controllers.GetController(controllerType, controllerId) != null) return true;
                }
                return false;
            }

            public bool IsControllerAssignedToPlayer(ControllerType controllerType, int controllerId, int playerId)
            {
                Player player = playerId >= 0 && playerId < playerList.Count ? playerList[playerId] : null;
                return player != null && player.controllers.GetController(controllerType, controllerId) != null;
            }
        }

        public sealed class MappingHelper
        {
            internal MappingHelper()
            {
            }

            /// <summary>The action of that name, or null when the configuration has none.</summary>
            public InputAction GetAction(string actionName)
            {
                return InputConfiguration.GetAction(actionName);
            }
        }
    }
}
