/// <summary>
/// Converts unsigned to signed integers, saturating values above int.MaxValue.
/// </summary>
public static class LightFallConversionUtilities
{
    public static int UInt32ToInt32(uint val)
    {
        if (val > int.MaxValue)
        {
            return int.MaxValue;
        }

        return (int)val;
    }
}
