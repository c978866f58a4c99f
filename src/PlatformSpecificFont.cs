/*
 * Asset holding one font per platform; the font property returns pcFont when set, otherwise the
 * first non-null of switchFont, ps4Font and xboxFont, else null.
 */
using UnityEngine;

public class PlatformSpecificFont : ScriptableObject
{
	public Font pcFont;
	public Font switchFont;
	public Font ps4Font;
	public Font xboxFont;

	public Font font
	{
		get
		{
			Font requested = pcFont;
			if(requested != null)
			{
				return requested;
			}
			if(pcFont != null)
			{
				return pcFont;
			}
			if(switchFont != null)
			{
				return switchFont;
			}
			if(ps4Font != null)
			{
				return ps4Font;
			}
			if(xboxFont != null)
			{
				return xboxFont;
			}
			return null;
		}
	}
}
