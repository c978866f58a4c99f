/*
 * Stores an integer rectangle as its lower-left corner plus width and height. Containment and
 * overlap tests count the far edges xMax and yMax as inside, and Encapsulate grows the rectangle
 * to take in points or other rectangles.
 */
using UnityEngine;

public struct RectInt
{
    public int x;
    public int y;
    public int width;
    public int height;

    public RectInt(int x, int y, int width, int height)
    {
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
    }

    public int xMax
    {
        get
        {
            return this.x + this.width;
        }
    }

    public int yMax
    {
        get
        {
            return this.y + this.height;
        }
    }

    public int xCenter
    {
        get
        {
            // Integer division truncates, so width 5 puts the center at x + 2.
            return this.x + this.width/2;
        }
    }
    public int yCenter
    {
        get
        {
            return this.y + this.height/2;
        }
    }

    public int left
    {
        get
        {
            return x;
        }
    }
    public int right
    {
        get
        {
            return xMax;
        }
    }
    public int bottom
    {
        get
        {
            return y;
        }
    }
    public int top
    {
        get
        {
            return yMax;
        }
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ") -> (" + xMax + ", " + yMax + ")";
    }

    /// <summary>
    /// Both edges are inclusive, so a 2×2 rectangle at (0,0) contains (2,2).
    /// </summary>
    public bool Contains(int x, int y)
    {
        if(x >= this.x && x <= xMax && y >= this.y && y <= yMax)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Whichever rectangle starts further left must reach the other's left edge, and the same test
    /// runs on y only if x overlaps. Touching edges count, so (0,0,2,2) overlaps (2,0,2,2).
    /// </summary>
    public bool Overlaps(RectInt rect)
    {
        bool xOverlap = false;
        bool yOverlap = false;

        if(left <= rect.left)
        {
            xOverlap = right >= rect.left;
        }
        else
        {
            xOverlap = left <= rect.right;
        }
        if(xOverlap)
        {
            if(bottom <= rect.bottom)
            {
                yOverlap = top >= rect.bottom;
            }
            else
            {
                yOverlap = bottom <= rect.top;
            }
        }
        
        return xOverlap && yOverlap;
    }

    /// <summary>
    /// Moving the origin also widens the size so the far edge stays put: x 5 with width 3 (xMax 8),
    /// taking in x 2, becomes x 2 with width 6, xMax still 8.
    /// </summary>
    public void Encapsulate(int x, int y)
    {
        if(x < this.x)
        {
            width += this.x - x;
            this.x = x;
        }
        else if(x > xMax)
        {
            width += x - xMax;
        }
        if(y < this.y)
        {
            height += this.y - y;
            this.y = y;
        }
        else if(y > yMax)
        {
            height += y - yMax;
        }
    }

    public void Encapsulate(RectInt rect)
    {
        // A rectangle with no positive width and height adds nothing.
        if(rect.width <= 0 || rect.height <= 0)
        {
            return;
        }
        // A zero-size rectangle at the origin is treated as unset and replaced outright; a default
        // RectInt taking in (3,4,2,2) becomes exactly that, not (0,0)-(5,6).
        if((width <= 0 || height <= 0) && x == 0 && y == 0)
        {
            x = rect.x;
            y = rect.y;
            width = rect.width;
            height = rect.height;
            return;
        }
        // Taking in the two opposite corners covers the whole rectangle.
        Encapsulate(rect.x, rect.y);
        Encapsulate(rect.xMax, rect.yMax);
    }
}
