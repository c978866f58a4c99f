/*
 * Wraps one serializable action string, compares it case-insensitively with plain strings, and
 * converts implicitly to string, giving null for a null wrapper.
 */
using System;

[Serializable]
public class InputActionField
{
    public string action;
    
    public InputActionField()
    {
        action = string.Empty;
    }

    public InputActionField(string inputAction)
    {
        action = inputAction;
    }
    
    public override bool Equals(object obj)
    {
        // With a non-null action, only strings can match, and another InputActionField gives
        // false. With a null action, any string gives false and other objects fall back to
        // reference equality.
        return (action != null) ? (action.Equals(obj as string, StringComparison.OrdinalIgnoreCase)) : ((obj is string) ? obj == null : base.Equals(obj));
    }

    public override int GetHashCode()
    {
        return base.GetHashCode();
    }

    public override string ToString()
    {
        return action;
    }

    public static implicit operator string(InputActionField iaf)
    {
        return (iaf != null) ? iaf.action : null;
    }
}
