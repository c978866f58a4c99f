/*
 * Collects CheatAttribute instances from methods by reflection and hands the list to subscribers.
 * Both refresh methods build a new list, bind each attribute to its method and owner type, and
 * then raise onCheatsRefreshed.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace TelmeTra
{
	public class CheatManager
	{
		private static List<CheatAttribute> s_Cheats;

		public static event Action<List<CheatAttribute>> onCheatsRefreshed;

		public static void GetCheatsAndRegisterToRefresh(Action<List<CheatAttribute>> onRefresh, bool forceRefresh = false)
		{
			onCheatsRefreshed += onRefresh;
			// On refresh the new subscriber receives the list through the event; otherwise it is
			// called directly with the cached list.
			if (s_Cheats == null || forceRefresh)
				RefreshCheats();
			else
				onRefresh.SafeInvoke(s_Cheats);
		}

		public static List<CheatAttribute> GetCheats(bool forceRefresh = false)
		{
			if (s_Cheats == null || forceRefresh)
				RefreshCheats();

			return s_Cheats;
		}

		public static void RefreshCheats()
		{
			// A new list is created rather than cleared, so lists handed out earlier keep their
			// contents; only the capacity is carried over.
			if (s_Cheats != null)
				s_Cheats = new List<CheatAttribute>(s_Cheats.Capacity);
			else
				s_Cheats = new List<CheatAttribute>();

			if (CheatContainerAttribute.s_Types != null)
			{
				// Scans only types already registered through CheatContainerAttribute.
				for (int i = 0; i < CheatContainerAttribute.s_Types.Count; ++i)
				{
					var methodInfos = CheatContainerAttribute.s_Types[i].GetMethods(BindingFlags.Public | BindingFlags.NonPublic
						| BindingFlags.Static | BindingFlags.Instance);

					for (int j = 0; j < methodInfos.Length; ++j)
					{
						var cheatAttrib = methodInfos[j].GetCustomAttributes(typeof(CheatAttribute), false);
						if (cheatAttrib != null && cheatAttrib.Length > 0)
						{
							// GetCustomAttributes returns new attribute instances on each call, so
							// every refresh binds fresh CheatAttribute objects.
							var cheat = cheatAttrib[0] as CheatAttribute;
							cheat.SetInvokeCallback(CheatContainerAttribute.s_Types[i], methodInfos[j]);
							s_Cheats.Add(cheat);
						}
					}
				}
			}

			onCheatsRefreshed.SafeInvoke(s_Cheats);
		}

		public static void RefreshCheatsFromAllTypesAndAssemblies()
		{
			if (s_Cheats != null)
				s_Cheats = new List<CheatAttribute>(s_Cheats.Capacity);
			else
				s_Cheats = new List<CheatAttribute>();
			
			var asms = AppDomain.CurrentDomain.GetAssemblies();
			for (int i = 0; i < asms.Length; ++i)
			{
				Type[] types;
				try { types = asms[i].GetTypes(); }
				catch (ReflectionTypeLoadException e) { types = e.Types; }
				for (int j = 0; j < types.Length; ++j)
				{
					if (types[j] == null)
						continue;
					var methodInfos = types[j].GetMethods(BindingFlags.Public | BindingFlags.NonPublic
						| BindingFlags.Static | BindingFlags.Instance);
					
					for (int k = 0; k < methodInfos.Length; ++k)
					{
						var cheatAttrib = methodInfos[k].GetCustomAttributes(typeof(CheatAttribute), false);
						if (cheatAttrib != null && cheatAttrib.Length > 0)
						{
							var cheat = cheatAttrib[0] as CheatAttribute;
							cheat.SetInvokeCallback(types[j], methodInfos[k]);
							s_Cheats.Add(cheat);
						}
					}
				}
			}

			onCheatsRefreshed.SafeInvoke(s_Cheats);
		}
	}
}
