/*
 * Reads the path string stored by a PathAttribute on a member of EMenu or
 * EJoystickVibrationScenario, and returns null when that member has no such attribute.
 */
using System;

public static class EMenuExtension
{
	public static string GetPath( this EMenu eMenu )
	{
		PathAttribute scenePathAttribute = EnumExtension.GetAttributeOfType<PathAttribute>(eMenu);

		if( scenePathAttribute == null )
			return null;

		return scenePathAttribute.path;
	}

    public static string GetPath( this EJoystickVibrationScenario eScenario )
    {
        PathAttribute scenePathAttribute = EnumExtension.GetAttributeOfType<PathAttribute>(eScenario);

        if( scenePathAttribute == null )
            return null;

        return scenePathAttribute.path;
    }
}

/// <summary>
/// Placed on enum members to give each one a path string, which GetPath looks up through
/// reflection.
/// </summary>
public class PathAttribute : Attribute
{
	public string path;
	
	public PathAttribute( string path )
	{
		this.path = path;
	}
}
