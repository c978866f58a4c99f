using UnityEngine;
using System;

public static class ArrayExtension
{
	/// <summary>
	/// Iterates over all the pairs in the array, calling .Invoke on the passed delegate (useful for doing things like provoding test/trigger distance checking in a collection)
	/// </summary>
	public static void ForEveryPair<T>(this T[] array, Func<T, T, bool> del)
	{
		if(array.Length < 2)
		{
			// need at least 2 things
			return;
		}
		else
		{
			T current = array[0];
			T next = array[1];
			bool wasInvoked = false;
			for(int i = 1; i < array.Length; ++i)
			{
				next = array[i];
				wasInvoked = del.Invoke(current, next);
				if(!wasInvoked)
				{
					// we're done
					break;
				}
				else
				{
					current = next;
				}
			}

			// don't forget the first and last pair (if we made it through all the rest without a trigger)
			if(wasInvoked)
			{
				del.Invoke(next, array[0]);
			}
		}
	}
}
