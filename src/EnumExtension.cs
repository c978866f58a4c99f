/*
 * Looks up the first attribute of type T on the enum member whose name matches the value's
 * ToString, and returns null when that member has none.
 */
using UnityEngine;
using System.Reflection;
using System;

public static class EnumExtension
{
	public static T GetAttributeOfType<T>(this Enum enumVal) where T : System.Attribute
	{
		var type = enumVal.GetType();
		// The value must equal one named member. For any other value ToString matches no member,
		// memInfo is empty, and indexing it throws.
		var memInfo = type.GetMember(enumVal.ToString());
		var attributes = memInfo[0].GetCustomAttributes(typeof(T), false);
		return (attributes.Length > 0) ? (T)attributes[0] : null;
	}
}
