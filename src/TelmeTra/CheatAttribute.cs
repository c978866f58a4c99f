/*
 * Declares cheat methods through attributes and invokes them by reflection.
 * CheatContainerAttribute records the container types. CheatAttribute holds per-method defaults,
 * resolves an invoke target once, and builds an argument array from those defaults on each call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TelmeTra
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
	public class CheatContainerAttribute : Attribute
	{
		/// <summary>
		/// Attribute constructors run only when the attribute is read by reflection, so types
		/// appear here once something reads their CheatContainer attributes.
		/// </summary>
		internal static List<Type> s_Types = new List<Type>();

		public CheatContainerAttribute(Type type)
		{
			if (type != null)
				s_Types.AddIfUnique(type);
		}
	}

	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	public class CheatAttribute : Attribute
	{
		private object target = null;
		private MethodInfo method = null;
		private Type unityObjectType = null;
		/// <summary>
		/// Rebuilt by each SafeInvoke, holding the indices of parameters that need a default value.
		/// </summary>
		private List<int> nonOptionalArgsIndices = null;

		/// <summary>
		/// One target per owner type, shared by all cheat methods in that type.
		/// </summary>
		private static Dictionary<Type, object> s_InvokeTargets = new Dictionary<Type, object>();

		public bool defaultBoolValue { get; set; }
		public int defaultIntValue { get; set; }
		public int minIntValue { get; set; }
		public int maxIntValue { get; set; }

		public float defaultFloatValue { get; set; }
		public float minFloatValue { get; set; }
		public float maxFloatValue { get; set; }
		public float floatIncrementSize { get; set; }

		public string defaultStringValue { get; set; }

		public static readonly Type[] VALID_PARAM_TYPES = new Type[]
		{
			typeof(bool),
			typeof(int),
			typeof(float),
			typeof(string)
		};

		public CheatAttribute(string name)
		{
			this.name = name;

			target = null;
			method = null;
			unityObjectType = null;
			nonOptionalArgsIndices = new List<int>();
		}

		public string name { get; private set; }

		public ParameterInfo[] GetParams()
		{
			return method != null ? method.GetParameters() : new ParameterInfo[0];
		}

		public object GetDefaultParamValue(Type paramType)
		{
			// Types are compared against the defaults' runtime types (bool, int, float); any other
			// type gets null.
			if (paramType == defaultBoolValue.GetType())
				return defaultBoolValue;
			if (paramType == defaultIntValue.GetType())
				return defaultIntValue;
			if (paramType == defaultFloatValue.GetType())
				return defaultFloatValue;
			if (paramType == typeof(string))
				return defaultStringValue;
			return null;
		}

		internal void SetInvokeCallback(Type methodOwnerType, MethodInfo method)
		{
			this.method = method;

			// cache the invoke target to avoid instantiating the same type over and over (which will occur if several cheat methods are found within the same type)
			object cachedInvokeTarget;
			if (s_InvokeTargets.TryGetValue(methodOwnerType, out cachedInvokeTarget))
			{
				target = cachedInvokeTarget;
				if (methodOwnerType.IsSubclassOf(typeof(UnityEngine.Object)))
					unityObjectType = methodOwnerType;
			}
			else if (methodOwnerType != null)
			{
				target = null;
				if (methodOwnerType.IsSubclassOf(typeof(UnityEngine.Object)))
				{
					// do NOT use `FindObjectsOfType(methodOwnerType)` because it will return ALL instances of type `methodOwnerType`, we must only use those
					// that are NOT disabled, since that's what initial `FindObjectOfType(type)` returns
					unityObjectType = methodOwnerType;
					RefreshUnityObjectTarget();
				}
				else
				{
					unityObjectType = null;
					try
					{
						// Needs a public parameterless constructor; on failure target stays null
						// and is not cached, so the next call tries again.
						target = Activator.CreateInstance(methodOwnerType);
					}
					catch
					{}
				}

				if (target != null)
					s_InvokeTargets.Add(methodOwnerType, target);
			}
		}

		private void RefreshUnityObjectTarget()
		{
			// Static methods need no target, so only instance methods on Unity object types are
			// looked up.
			if (method != null && !method.IsStatic && unityObjectType != null)
				target = UnityEngine.Object.FindObjectOfType(unityObjectType);
		}

		internal void SafeInvoke() 
		{
			SafeInvoke(null);
		}

		internal void SafeInvoke(object[] payload)
		{
			if (method != null)
			{
				// must refresh this is some target may have been destroyed, and even if the
				// target is destroyed, the cached `target` object will not be null ()not a real null, actually it just behaves like a real null)
				RefreshUnityObjectTarget();
				if (!method.IsStatic && target == null)
					return;

				nonOptionalArgsIndices.Clear();
				var paramz = method.GetParameters();
				for (int i = 0; i < paramz.Length; ++i)
				{
					if (paramz[i].IsOut || paramz[i].IsRetval)
						return;

					// Ref parameters have by-reference types, so this check rejects them as well;
					// any rejection skips the call silently.
					if (!VALID_PARAM_TYPES.Contains(paramz[i].ParameterType))
						return;

					if (!paramz[i].IsOptional)
						nonOptionalArgsIndices.Add(i);
				}

				// A missing or wrong-length payload is replaced; required parameters get the
				// attribute's defaults.
				if (payload == null || payload.Length != paramz.Length)
				{
					payload = new object[paramz.Length];
					for (int i = 0; i < payload.Length; ++i)
					{
						if (nonOptionalArgsIndices.Contains(i))
						{
							var paramType = paramz[i].ParameterType;
							if (paramType == defaultBoolValue.GetType())
								payload[i] = defaultBoolValue;
							else if (paramType == defaultIntValue.GetType())
								payload[i] = defaultIntValue;
							else if (paramType == defaultFloatValue.GetType())
								payload[i] = defaultFloatValue;
							else if (paramType == typeof(string))
								payload[i] = defaultStringValue;
							else
								payload[i] = null;
						}
						else
							payload[i] = Type.Missing;
					}
				}

				if (method.IsStatic)
					method.Invoke(null, payload);
				else
					method.Invoke(target, payload);
			}
		}
	}
}
