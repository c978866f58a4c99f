// Part of the Unity engine stand-in: the text form of the value types, as Unity prints them (invariant culture).
using System.Globalization;

namespace UnityEngine
{
    internal static class ValueFormat
    {
        public static string Join(string pattern, string format, params float[] values)
        {
            object[] parts = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                parts[i] = values[i].ToString(format, CultureInfo.InvariantCulture);
            }
            return string.Format(pattern, parts);
        }
    }
}
