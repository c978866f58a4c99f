// Stand-in for UnityEngine's LayerMask: a bit mask of layers (converts to and from int) and the
// project's layer table (Unity's built-in layers plus the layers the game asks for by name).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        /// <summary>Layer names by number; unnamed layers are null.</summary>
        private static readonly string[] LayerNames = BuildLayerNames();

        [SerializeField] private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask)
        {
            return mask.m_Mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask.m_Mask = intVal;
            return mask;
        }

        /// <summary>The layer number of the name, or -1 if no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            if (layerName == null)
            {
                return -1;
            }
            for (int i = 0; i < LayerNames.Length; i++)
            {
                if (LayerNames[i] == layerName)
                {
                    return i;
                }
            }
            return -1;
        }

        private static string[] BuildLayerNames()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            // The game's own layers (the names it asks for through ELayer).
            names[8] = "MovingPlatform";
            names[9] = "Blox";
            names[10] = "BloxDontHitPlayer";
            names[11] = "Nox";
            names[12] = "OneWayPlatform";
            return names;
        }
    }
}
