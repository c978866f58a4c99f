using System;

public static class StorageSizeUtilities
{
    public const UInt64 NUM_BYTES_IN_KB = 1024;
    public const UInt64 NUM_KB_IN_MB = 1024;

    /// <summary>
    /// Integer division truncates each step, e.g. 1,572,864 bytes give 1 MB.
    /// </summary>
    public static UInt64 BytesToMegaBytes(UInt64 num)
    {
        return BytesToKiloBytes(num) / NUM_KB_IN_MB;
    }

    public static UInt64 BytesToKiloBytes(UInt64 num)
    {
        return num / NUM_BYTES_IN_KB;
    }

    /// <summary>
    /// Multiplication can overflow UInt64 silently for very large inputs.
    /// </summary>
    public static UInt64 MegaBytesToBytes(UInt64 num)
    {
        return KiloBytesToBytes(num * NUM_KB_IN_MB);
    }

    public static UInt64 KiloBytesToBytes(UInt64 num)
    {
        return num * NUM_BYTES_IN_KB;
    }
}
