// Stand-in for Rewired (input plug-in): the input configuration the game's input manager holds — its actions
// (name and Axis/Button type), map categories and layouts, and which actions each map category binds.
using System;
using System.Collections.Generic;

namespace Rewired
{
    public enum InputActionType
    {
        Axis = 0,
        Button = 1
    }

    /// <summary>
    /// This stub's InputAction carries only id, name and type, while Rewired's InputAction also
    /// exposes other properties such as descriptiveName, userAssignable and categoryId.
    /// </summary>
    public sealed class InputAction
    {
        public int id { get; private set; }
        public string name { get; private set; }
        public InputActionType type { get; private set; }

        internal InputAction(int id, string name, InputActionType type)
        {
            this.id = id;
            this.name = name;
            this.type = type;
        }
    }

    /// <summary>
    /// This stub's InputMapCategory carries only id, name and an internal list of action names,
    /// while Rewired's InputMapCategory also exposes other properties such as descriptiveName and
    /// userAssignable.
    /// </summary>
    public sealed class InputMapCategory
    {
        public int id { get; private set; }
        public string name { get; private set; }

        /// <summary>Names of the actions that the maps of this category bind.</summary>
        internal string[] actionNames { get; private set; }

        internal InputMapCategory(int id, string name, string[] actionNames)
        {
            this.id = id;
            this.name = name;
            this.actionNames = actionNames;
        }
    }

    public sealed class InputLayout
    {
        public int id { get; private set; }
        public string name { get; private set; }
        internal ControllerType controllerType { get; private set; }

        internal InputLayout(int id, string name, ControllerType controllerType)
        {
            this.id = id;
            this.name = name;
            this.controllerType = controllerType;
        }
    }

    /// <summary>
    /// The configuration data. It mirrors what the game declares: the axis and button actions of
    /// LightFallInputController per EInputMapCategory (with TeleportLeft, the play control ReleaseLogger binds),
    /// and the layouts of EKeyboardInputLayout and EJoystickInputLayout (RewiredExtensions matches them by name).
    /// Ids follow declaration order.
    /// </summary>
    internal static class InputConfiguration
    {
        private static readonly string[] DefaultAxes = { "MoveX", "MoveY" };
        private static readonly string[] DefaultButtons = { "FreeControl", "Jump", "PauseMenu", "RotoBlox", "Shield", "SpawnBlox", "Sprint", "TeleportLeft" };
        private static readonly string[] MenuAxes = { "MenuAxisX", "MenuAxisY" };
        private static readonly string[] MenuButtons =
        {
            "MenuCancel", "MenuDown", "MenuExtraAction", "MenuExtraOption", "MenuLeft", "MenuNextTab", "MenuOk",
            "MenuPageDown", "MenuPageUp", "MenuPreviousTab", "MenuRight", "MenuUp"
        };

        public static readonly List<InputAction> Actions = new List<InputAction>();
        public static readonly List<InputMapCategory> MapCategories = new List<InputMapCategory>();
        public static readonly List<InputLayout> Layouts = new List<InputLayout>();

        private static readonly Dictionary<string, InputAction> actionsByName = new Dictionary<string, InputAction>(StringComparer.Ordinal);

        static InputConfiguration()
        {
            AddActions(DefaultAxes, InputActionType.Axis);
            AddActions(DefaultButtons, InputActionType.Button);
            AddActions(MenuAxes, InputActionType.Axis);
            AddActions(MenuButtons, InputActionType.Button);

            MapCategories.Add(new InputMapCategory(0, "Default", Concat(DefaultAxes, DefaultButtons)));
            MapCategories.Add(new InputMapCategory(1, "Menus", Concat(MenuAxes, MenuButtons)));

            Layouts.Add(new InputLayout(0, "Default", ControllerType.Keyboard));
            Layouts.Add(new InputLayout(1, "Azerty", ControllerType.Keyboard));
            Layouts.Add(new InputLayout(0, "Default", ControllerType.Joystick));
            Layouts.Add(new InputLayout(1, "InvertedButtons", ControllerType.Joystick));
        }

        public static InputAction GetAction(string name)
        {
            InputAction action;
            return name != null && actionsByName.TryGetValue(name, out action) ? action : null;
        }

        public static InputMapCategory GetMapCategory(string name)
        {
            return MapCategories.Find(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static InputLayout GetLayout(ControllerType controllerType, string name)
        {
            return Layouts.Find(l => l.controllerType == controllerType && string.Equals(l.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public static List<InputLayout> GetLayouts(ControllerType controllerType)
        {
            return Layouts.FindAll(l => l.controllerType == controllerType);
        }

        private static void AddActions(string[] names, InputActionType type)
        {
            foreach (string name in names)
            {
                var action = new InputAction(Actions.Count, name, type);
                Actions.Add(action);
                actionsByName.Add(name, action);
            }
        }

        private static string[] Concat(string[] a, string[] b)
        {
            var all = new string[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }
    }
}
