/*
 * Compresses and decompresses byte arrays with raw Deflate streams, and null input yields null
 * from both. Decompress reads through a shared static chunk buffer under a lock, and it refills a
 * caller-supplied list so that list can be reused across calls.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

public static class BinaryUtilities
{
	public const int READ_CHUNK_SIZE = 4096;
	
    private static byte[] s_ByteBuffer = new byte[READ_CHUNK_SIZE];

    public static byte[] Compress(byte[] data)
	{
		if (data == null) 
		{
			return null;
		}

		byte[] result;
		using (MemoryStream ms = new MemoryStream(data.Length))
		{
			// leaveOpen is true, so disposing the Deflate stream flushes the final block while ms
			// stays readable for ToArray.
			using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
			{
				ds.Write(data, 0, data.Length);
			}
			result = ms.ToArray();
		}

		return result;
	}

	public static byte[] Decompress(byte[] data, ref List<byte> buffer)
	{
		if (data == null)
		{
			return null;
		}

        if (buffer == null)
        {
            buffer = new List<byte>();
        }
        else
        {
            buffer.Clear();
        }

        // The lock serializes threads that share s_ByteBuffer.
        lock (s_ByteBuffer)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress, false))
                {
                    int numRead;
                    while ((numRead = ds.Read(s_ByteBuffer, 0, READ_CHUNK_SIZE)) > 0)
                    {
                        for (int i = 0; i < numRead; ++i)
                        {
                            buffer.Add(s_ByteBuffer[i]);
                        }
                    }
                }
            }
        }

        return buffer.ToArray();
    }
}
