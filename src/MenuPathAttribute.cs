/*
 * Attribute that stores one path string given when it is applied.
 */
using System;

public class MenuPathAttribute : Attribute
{
	public MenuPathAttribute(string path)
	{
		this.path = path;
	}

	public string path;
}
