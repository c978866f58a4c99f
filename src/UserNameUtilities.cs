/*
 * Compares two user IDs by exact, case-sensitive ordinal equality.
 */
using UnityEngine;

using System;

public static class UserNameUtilities
{
    public static bool IsSameUID(string a, string b)
    {
        return string.Equals(a, b, StringComparison.Ordinal);
    }
}
