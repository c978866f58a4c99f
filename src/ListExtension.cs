using UnityEngine;
using System.Collections.Generic;

public static class ListExtension
{
    /// <summary>
    /// Performs a delegate that takes two consecutive objects in a list U-Turn style
    /// (Iterates from index 0 to (Length - 1), and handles iterating from (Length - 1) back to 0
    /// </summary>
    public static void ForEveryPair<T>( this List<T> list, System.Func<T, T, bool> del )
    {
        // With fewer than two items no pair exists and the delegate is never called.
        if (list.Count < 2)
            return;

        // Visits pairs in order and then closes the loop; e.g. [a, b, c] gives (a,b), (b,c),
        // (c,a).
        T firstOfPair = list[0];
        T secondOfPair = list[1];
        bool jumpOut = false;
        for (int i = 1; i < list.Count; ++i)
        {
            secondOfPair = list[i];
            // Returning false from the delegate stops the walk and skips the closing pair.
            jumpOut = del( firstOfPair, secondOfPair );
            if (!jumpOut)
                break;

            firstOfPair = secondOfPair;
        }

        if (jumpOut)
            del( secondOfPair, list[0] );
    }

    /// <summary>
    /// Performs a delegate on all possible pairs of elements in a list
    /// </summary>
    public static void CheckAgainstEveryone<T>( this List<T> list, System.Action<T, T> del )
    {
        // Each unordered pair once, never an item with itself: n items give n(n-1)/2 calls.
        for (int i = 0; i < list.Count; ++i)
            for (int j = i + 1; j < list.Count; ++j)
                del( list[i], list[j] );
    }
}
