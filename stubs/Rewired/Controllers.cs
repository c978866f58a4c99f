// Stand-in for Rewired (input plug-in): the controllers a player can own. A keyboard is always present;
// joysticks exist only while the input source has them connected (InputSource.ConnectJoystick).
using System;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 20
    }

    /// <summary>
    /// One input device. Its id is unique among the controllers of its type.
    /// </summary>
    public class Controller
    {
        public int id { get; private set; }
        public ControllerType type { get; private set; }
        public string name { get; private set; }
        public bool enabled { get; set; }
        public bool isConnected { get; internal set; }

        internal Controller(ControllerType type, int id, string name)
        {
            this.type = type;
            this.id = id;
            this.name = name;
            enabled = true;
            isConnected = true;
        }

        public override string ToString()
        {
            return type + " " + id + " (" + name + ")";
        }
    }

    public sealed class Keyboard : Controller
    {
        internal Keyboard() : base(ControllerType.Keyboard, 0, "Keyboard")
        {
        }
    }

    public sealed class Joystick : Controller
    {
        public bool supportsVibration { get; private set; }

        internal Joystick(int id, string name, bool supportsVibration) : base(ControllerType.Joystick, id, name)
        {
            this.supportsVibration = supportsVibration;
        }
    }

    /// <summary>
    /// Arguments of ReInput.ControllerConnectedEvent and ReInput.ControllerDisconnectedEvent.
    /// </summary>
    public sealed class ControllerStatusChangedEventArgs : EventArgs
    {
        public ControllerType controllerType { get; private set; }
        public int controllerId { get; private set; }

        internal ControllerStatusChangedEventArgs(ControllerType controllerType, int controllerId)
        {
            this.controllerType = controllerType;
            this.controllerId = controllerId;
        }
    }
}
