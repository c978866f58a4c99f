/*
 * Converts between bytes, kilobytes and megabytes in multiples of 1024. Downward conversions use
 * integer division and truncate, so 1,572,864 bytes give 1536 KB and 1 MB.
 */
using System;

public static class StorageSizeUtilities
{
    public const UInt64 NUM_BYTES_IN_KB = 1024;
    public const UInt64 NUM_KB_IN_MB = 1024;

    public static UInt64 BytesToMegaBytes(UInt64 bytes)
    {
        return BytesToKiloBytes(bytes) / NUM_KB_IN_MB;
    }

    public static UInt64 BytesToKiloBytes(UInt64 bytes)
    {
        return bytes / NUM_BYTES_IN_KB;
    }

    public static UInt64 MegaBytesToBytes(UInt64 megaBytes)
    {
        return KiloBytesToBytes(megaBytes * NUM_KB_IN_MB);
    }

    public static UInt64 KiloBytesToBytes(UInt64 kiloBytes)
    {
        return kiloBytes * NUM_BYTES_IN_KB;
    }
}
