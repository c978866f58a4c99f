/// <summary>
/// Holds an integer x and y pair, printed as "(x, y)".
/// </summary>
public struct GridPos
{
    public int x;
    public int y;

    public GridPos( int x, int y )
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}
