/*
 * Serializable link from a navigation direction to the menu button it leads to, with a
 * goToPrevious flag.
 */
using System;
using UnityEngine;

[Serializable]
public class InputDirection
{    
    public EInputDirection direction;
    public MenuButton button;
    public bool goToPrevious;
    public InputDirection(EInputDirection direction, MenuButton button, bool goToPrevious = false)
    {
        this.direction = direction;
        this.button = button;
        this.goToPrevious = goToPrevious;
    }
}
