// Stand-in for UnityEngine.Input, Screen, Cursor and QualitySettings: a machine with no keyboard, mouse or pad input
// (nothing is ever pressed; the game reads its players through the Rewired stand-in) and one 1920x1080 screen
// whose settings keep the values set on them.
namespace UnityEngine
{
    public class Input
    {
        /// <summary>
        /// Always the origin here, while Unity reports the pointer's position in screen pixels.
        /// </summary>
        public static Vector3 mousePosition
        {
            get { return Vector3.zero; }
        }

        /// <summary>
        /// Every key and button query in this stub answers false, while Unity reports the live
        /// state of the devices.
        /// </summary>
        public static bool GetKey(KeyCode key)
        {
            return false;
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return false;
        }

        /// <summary>
        /// An unknown button name gives false here, unlike Unity, which throws an ArgumentException
        /// for a button that is not set up.
        /// </summary>
        public static bool GetButton(string buttonName)
        {
            return false;
        }

        public static bool GetButtonDown(string buttonName)
        {
            return false;
        }

        public static bool GetButtonUp(string buttonName)
        {
            return false;
        }

        /// <summary>
        /// Always 0 here, while Unity throws for an axis name that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axisName)
        {
            return 0f;
        }
    }

    // Unity's key codes (same numbers).
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        JoystickButton0 = 330,
        JoystickButton1 = 331,
        JoystickButton2 = 332,
        JoystickButton3 = 333
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public int refreshRate { get; set; }

        public override string ToString()
        {
            return width + " x " + height + " @ " + refreshRate + "Hz";
        }
    }

    public class Screen
    {
        private static int s_Width = 1920;
        private static int s_Height = 1080;
        private static int s_RefreshRate = 60;

        public static int width
        {
            get { return s_Width; }
        }

        public static int height
        {
            get { return s_Height; }
        }

        public static bool fullScreen { get; set; } = true;

        public static Resolution currentResolution
        {
            // This stub gives the size last stored by SetResolution, while Unity gives the
            // desktop's resolution here for a windowed player.
            get { return new Resolution { width = s_Width, height = s_Height, refreshRate = s_RefreshRate }; }
        }

        // The modes the one screen offers, smallest first as Unity lists them.
        public static Resolution[] resolutions
        {
            get
            {
                return new[]
                {
                    new Resolution { width = 1280, height = 720, refreshRate = 60 },
                    new Resolution { width = 1366, height = 768, refreshRate = 60 },
                    new Resolution { width = 1600, height = 900, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 60 },
                    new Resolution { width = 1920, height = 1080, refreshRate = 144 }
                };
            }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen, 0);
        }

        /// <summary>
        /// The new size shows in width, height and currentResolution at once, whereas Unity applies
        /// a resolution change only after the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
        {
            s_Width = width;
            s_Height = height;
            if (preferredRefreshRate > 0)
            {
                s_RefreshRate = preferredRefreshRate;
            }
            fullScreen = fullscreen;
        }
    }

    public class Cursor
    {
        public static bool visible { get; set; } = true;
    }

    public class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}
