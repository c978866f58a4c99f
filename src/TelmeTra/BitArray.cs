/*
 * Stores a growable sequence of bits packed eight to a byte, with bit 0 of each byte as the least
 * significant. Two counts track use: count for the bytes in use and bitCount for the bits in use,
 * both separate from the backing array's capacity. Static helpers read and set single bits within
 * a byte and convert between bit and byte counts. Instance methods append, remove and index bits
 * or whole bytes, and growth goes through a pluggable Allocator strategy. Trailing removals only
 * shrink the counts and leave the stored bytes in place.
 */
using System.Collections;

using Mathf=UnityEngine.Mathf;

namespace TelmeTra
{
    // used to store lots of bits in a 'compact' way
    // example use case: store the validity of items in a pool as bits.
    // that way max space used is bitCapacity/8
    public class BitArray
    {
        /// <summary>
        /// Default capacity in bits; 16 bits give a 2-byte array.
        /// </summary>
        public const int DEFAULT_CAPACITY = 16;
        public const int ALLOC_MIN_SZ     = 16;

        // bit indexes within a byte
        public const int SZ_IN_BITS =   8;
        public const byte BIT_0     =   1;
        public const byte BIT_1     =   2;
        public const byte BIT_2     =   4;
        public const byte BIT_3     =   8;
        public const byte BIT_4     =  16;
        public const byte BIT_5     =  32;
        public const byte BIT_6     =  64;
        public const byte BIT_7     = 128;

        /// <summary>
        /// Indexed by bit position 0 to 7 to get that position's single-bit mask; position 3 gives
        /// 8.
        /// </summary>
        public static readonly byte[] BIT_MASKS_PER_INDEX = new byte[] {BIT_0,BIT_1,BIT_2,BIT_3,BIT_4,BIT_5,BIT_6,BIT_7};

        public class Allocator
        {
            public Allocator() {}

            /// <summary>
            /// Default growth starts at the power of two closest to the current capacity and
            /// doubles until it reaches the target; current 5 and target 20 run 4, 8, 16, 32, so
            /// the result is 32.
            /// </summary>
            public virtual int Allocate(int currentCapacity, int targetCapacity)
            {
                int newCapacity = Mathf.Max(Mathf.ClosestPowerOfTwo(currentCapacity), 1);
                // A current capacity of 0 starts the doubling from 1, so the loop always reaches
                // the target.
                for( ; newCapacity < targetCapacity; newCapacity *= 2);
                return newCapacity;
            }
        }

        public class SimpleSetAllocator : Allocator
        {
            public SimpleSetAllocator() {}

            public override int Allocate(int currentCapacity, int targetCapacity)
            {
                // Grows straight to the target in one step and never below the current size.
                return UnityEngine.Mathf.Max(currentCapacity,targetCapacity);
            }
        }

        public class SimpleAdditionAllocator : Allocator
        {
            private const int ALLOC_CHUNK = 16;

            public SimpleAdditionAllocator() {}

            public override int Allocate(int currentCapacity, int targetCapacity)
            {
                // Rounds up to the next multiple of 16 and ignores the target: 20 becomes 32 and
                // 32 becomes 48, so EnsureCapacity_Internal repeats the call until the target is
                // met.
                return currentCapacity + (ALLOC_CHUNK - (currentCapacity % ALLOC_CHUNK));
            }
        }

        /// <summary>
        /// count and bitCount describe the used part of data; data.Length is the capacity and may
        /// be larger.
        /// </summary>
        private int  count    = 0; // count here represents how many bytes are used
        private int  bitCount = 0; // total number of bits in array. count/8 => bytes used
        private byte[] data;       // list of bits
        private Allocator alloc;   // provides algorithm via which to allocate additional space

        public BitArray() : this(BitArray.DEFAULT_CAPACITY) {}

        public BitArray(byte[] raw, int bitsInUseInLastByte)
        {
            // raw is adopted without copying, so later edits show in the caller's array; 3 bytes
            // with 5 bits in the last give 21 bits.
            count = raw.Length;
            bitCount = ByteToBitCount(count,bitsInUseInLastByte);
            data  = raw;
            alloc = new Allocator();
        }
        public BitArray(byte[] arrayToCopy, int startOffset, int count, int bitsInUseInLastByte)
        {
            this.count = count;
            bitCount = ByteToBitCount(count,bitsInUseInLastByte);
            data = new byte[count];
            // count bytes are copied from startOffset, so this instance owns an array sized
            // exactly to count.
            System.Array.Copy(arrayToCopy,startOffset,data,0,count);
            alloc = new Allocator();
        }
        public BitArray(int capacityInBits)
        {
            count    = 0;
            bitCount = 0;
            // Only capacity is reserved here, and no bits are in use yet; 20 bits allocate 3
            // bytes.
            data     = new byte[ BitToByteCount(capacityInBits) ];
            alloc    = new Allocator();
        }

        public static bool IsValidBitIndex(int index)
        {
            return index >= 0 && index < BIT_MASKS_PER_INDEX.Length;
        }

        public static bool GetBit(byte val, int index)
        {
            bool ret; GetBit(val,index,out ret); return ret;
        }
        /// <summary>
        /// The return value reports whether index was in 0..7; an out-of-range index writes false
        /// and returns false.
        /// </summary>
        public static bool GetBit(byte val, int index, out bool returnValue)
        {
            if(!IsValidBitIndex(index))
            {
                returnValue = false;
                return false;
            }
            returnValue = GetBitUnchecked(val,index);
            return true;
        }

        public static bool GetBitUnchecked(byte val, int index)
        {
            return (val & BIT_MASKS_PER_INDEX[index]) != 0;
        }

        /// <summary>
        /// An out-of-range index returns the byte unchanged.
        /// </summary>
        public static byte SetBit(byte b, bool val, int index)
        {
            if(!IsValidBitIndex(index)) { return b; }
            return SetBitUnchecked(b,val,index);
        }

        /// <summary>
        /// Setting ORs the mask in, and clearing ANDs with the inverted mask; clearing bit 2 of 15
        /// gives 11.
        /// </summary>
        public static byte SetBitUnchecked(byte b, bool val, int index)
        {
            if(val) { return (byte)( b | BIT_MASKS_PER_INDEX[index]); }
            return (byte)( b & ~BIT_MASKS_PER_INDEX[index]);
        }

        public static int BitToByteCount(int bitCount)
        {
            // The count rounds up to whole bytes: 9 bits need 2 bytes, 16 bits need 2, and 0 or a
            // negative count needs none.
            if(bitCount <= 0) { return 0; }

            int count = bitCount / SZ_IN_BITS;
            if(bitCount % SZ_IN_BITS != 0)
            {
                ++count;
            }
            return count;
        }
        public static int BitToByteCount(int bitCount, out int bitsInUseInLastByte)
        {
            // The last byte's bit count is also reported, with 8 for an exact fit: 10 bits give 2
            // bytes with 2 bits in the last, and 16 bits give 2 bytes with 8.
            if(bitCount <= 0) { bitsInUseInLastByte = 0; return 0; }

            int count = bitCount / SZ_IN_BITS;
            bitsInUseInLastByte = bitCount % SZ_IN_BITS;
            if(bitsInUseInLastByte > 0) { ++count; }
            else { bitsInUseInLastByte = SZ_IN_BITS; }
            return count;
        }

        public static int ByteToBitCount(int byteCount)
        {
            if(byteCount <= 0) { return 0; }
             return byteCount * SZ_IN_BITS;
        }
        public static int ByteToBitCount(int byteCount, int bitsInUseInLastByte)
        {
            if(byteCount <= 0) { return 0; }
             // Every byte but the last counts fully, and the last adds its clamped bit count: 2
             // bytes with 3 bits give 11, while a request of 12 clamps to 8 and gives 16.
             return (Mathf.Max(byteCount-1,0) * SZ_IN_BITS) + Mathf.Clamp(bitsInUseInLastByte,0,SZ_IN_BITS);
        }

        public void Recycle()
        {
            // The backing array and its old bytes are kept; only the counts are reset.
            count    = 0;
            bitCount = 0;
        }
        public void Recycle(byte[] raw, int bitsInUseInLastByte)
        {
            // Like the matching constructor, raw is adopted without a copy and replaces data,
            // while the current allocator is kept.
            count = raw.Length;
            bitCount = ByteToBitCount(count,bitsInUseInLastByte);
            data  = raw;
        }
        public void Recycle(byte[] arrayToCopy, int startOffset, int count, int bitsInUseInLastByte)
        {
            this.count = count;
            bitCount = ByteToBitCount(count,bitsInUseInLastByte);
            // data is grown first so the copy fits; old bytes beyond count stay in the array.
            EnsureByteCapacity(count);
            System.Array.Copy(arrayToCopy,startOffset,data,0,count);
        }
        public void Recycle(int capacityInBits)
        {
            Recycle();
            EnsureBitCapacity(capacityInBits);
        }
        public bool Get(int bitIndex)
        {
            bool ret; Get(bitIndex,out ret); return ret;
        }
        public bool Get(int bitIndex, out bool val)
        {
            // Only indexes below bitCount are readable, even where the capacity holds more bits.
            if(bitIndex < 0 || bitIndex >= bitCount)
            {
                val = false;
                return false;
            }
            
            val = Get_Internal(bitIndex);
            return true;
        }
        public void Set(int bitIndex, bool val)
        {
            // Out-of-range writes are ignored without any error.
            if(bitIndex < 0 || bitIndex >= bitCount) { return; }
            Set_Internal(bitIndex,val);
        }
        public void SetAndGrowIfNeeded(int bitIndex, bool val)
        {
            if(bitIndex < 0) { return; }
            EnsureBitCapacity(bitIndex+1);
            Set_Internal(bitIndex,val);
        }

        // can be used to build up an active bits array
        public void Add(bool val)
        {
            // The post-increment gives the new bit's index. When the new total leaves exactly one
            // bit in a fresh byte (bitCount % 8 == 1), count grows and capacity is ensured; the
            // 9th bit opens byte 2.
            int bitIndex = bitCount++;
            int bitMod   = bitCount % SZ_IN_BITS;
            if(bitMod == 1)
            {
                ++count;
                EnsureByteCapacity(count);
            }

            Set_Internal(bitIndex,val);
        }
        public void Remove(int bitIndex)
        {
            if(bitIndex < 0 || bitIndex >= bitCount) { return; }

            // Every later bit shifts down one place, one bit at a time, and then the last bit is
            // dropped; removing index 1 from 1,0,1 leaves 1,1.
            for(int i = bitIndex; i < bitCount-1; ++i)
            {
                int iTo    = i;
                int iFrom  = iTo+1;
                bool isSet = Get_Internal(iFrom);
                Set_Internal(iTo,isSet);
            }

            RemoveTrailingBit();
        }

        public void RemoveTrailingBit()
        {
            if(bitCount > 0)
            {
                --bitCount;
                // count follows bitCount rounded up, so dropping the 9th of 9 bits returns count
                // to 1.
                count = BitToByteCount(bitCount);
            }
            else
            {
                count = 0;
                bitCount = 0;
            }
        }
        public void RemoveTrailingBits(int bitsToRemove)
        {
            if(bitsToRemove < 1) { return; }

            // Removing at least as many bits as are present empties the array.
            if(bitCount > bitsToRemove)
            {
                bitCount -= bitsToRemove;
                count = BitToByteCount(bitCount);
            }
            else
            {
                count = 0;
                bitCount = 0;
            }
        }

        // ----------------------------

        public byte GetByte(int byteIndex)
        {
            // An out-of-range byte index reads as 0 rather than throwing.
            if(byteIndex < 0 || byteIndex >= count) { return 0; }
            return data[byteIndex];
        }
        /// <summary>
        /// Appends the low bitsInUse bits of b, with bitsInUse clamped to 8; a value below 1 adds
        /// nothing.
        /// </summary>
        public void AddByte(byte b, int bitsInUse)
        {
            if(bitsInUse < 1) { return; }
            if(bitsInUse > SZ_IN_BITS) { bitsInUse = SZ_IN_BITS; }

            int bitMod = bitCount % SZ_IN_BITS;
            // When the used bits end on a byte boundary, b is stored whole as a new byte and
            // bitCount becomes the full bytes plus bitsInUse; 16 bits plus 3 give 19.
            if(bitMod <= 0)
            {
                EnsureByteCapacity(++count);
                bitCount = ByteToBitCount(count,bitsInUse);
                data[count-1] = b;
            }
            else
            {
                int oldBitCount = bitCount;
                // Otherwise the bits are copied one by one after the partial last byte; 5 used
                // bits plus 4 new ones make 9, which spills into a new byte.
                int newBitMod   = bitMod + bitsInUse;
                if(newBitMod <= SZ_IN_BITS)
                {
                    bitCount += bitsInUse;
                    for(int i = 0; i < bitsInUse; ++i)
                    {
                        int bitIndex = i+oldBitCount;
                        Set_Internal(bitIndex,GetBit(b,i));
                    }
                }
                else
                {
                    EnsureByteCapacity(++count);

                    // The remainder of the spill is the bit count of the new last byte: 9 % 8 = 1,
                    // so with count now 2, bitCount becomes 9.
                    newBitMod %= SZ_IN_BITS;
                    bitCount   = ByteToBitCount(count,newBitMod == 0  ?  SZ_IN_BITS  :  newBitMod);
                    for(int i = 0; i < bitsInUse; ++i)
                    {
                        int bitIndex = i+oldBitCount;
                        Set_Internal(bitIndex,GetBit(b,i));
                    }
                }
            }
        }
        public void RemoveByte(int byteIndex)
        {
            if(byteIndex < 0 || byteIndex >= count) { return; }
            for(int i = byteIndex; i < count-1; ++i)
            {
                int indexTo   = i;
                int indexFrom = indexTo+1;
                data[indexTo] = data[indexFrom];
            }

            // If the removed byte was a partial last byte, the bytes left count as full. Otherwise
            // the old partial count carries over to the new last byte: 3 bytes with 21 bits, with
            // byte 0 removed, leave 2 bytes with 13 bits.
            int bitMod = bitCount % SZ_IN_BITS;
            if(byteIndex == count-1 && bitMod > 0)
            {
                bitCount = ByteToBitCount(--count);
            }
            else
            {
                bitCount = ByteToBitCount(--count,bitMod == 0  ?  SZ_IN_BITS  :  bitMod);
            }
        }
        public void RemoveTrailingByte()
        {
            if(count > 0)
            {
                --count;
                // The remaining bytes all count as fully used, so 3 bytes with 21 bits become 2
                // bytes with 16.
                bitCount = ByteToBitCount(count);
            }
            else
            {
                count    = 0;
                bitCount = 0;
            }
        }
        public void RemoveTrailingBytes(int bytesToRemove)
        {
            if(bytesToRemove < 1) { return; }

            if(count > bytesToRemove)
            {
                count -= bytesToRemove;
                bitCount = ByteToBitCount(count);
            }
            else
            {
                count = 0;
                bitCount = 0;
            }
        }

        /// <summary>
        /// The indexer uses the bounds-checked Get and Set, so out-of-range reads give false and
        /// writes are dropped.
        /// </summary>
        public bool this[int bitIndex]
        {
            get { return Get(bitIndex); }
            set { Set(bitIndex,value); }
        }

        private bool Get_Internal(int bitIndex)
        {
            // Bit n lives in byte n/8 at position n%8; bit 19 is position 3 of byte 2.
            int byteIndex  = bitIndex/SZ_IN_BITS;
            bitIndex %= SZ_IN_BITS;
            return GetBitUnchecked(data[byteIndex],bitIndex);
        }
        private void Set_Internal(int bitIndex, bool val)
        {
            int byteIndex  = bitIndex/SZ_IN_BITS;
            bitIndex %= SZ_IN_BITS;
            data[byteIndex] = SetBitUnchecked(data[byteIndex],val,bitIndex);
        }

        public int GetBitCount()
        {
            return bitCount;
        }
        public int GetByteCount()
        {
            return count;
        }
        public int GetBitCapacity()
        {
            // This counts the whole array, including bytes beyond count.
            return GetByteCapacity()*SZ_IN_BITS;
        }
        public int GetByteCapacity()
        {
            return data.Length;
        }
        public byte[] GetData()
        {
            // The live backing array is returned, so it may be longer than count and shows later
            // edits until a growth replaces it.
            return data;
        }
        public byte[] GetData(out int numBytes, out int numBits)
        {
            numBytes = count;
            numBits  = bitCount;
            return data;
        }
        public void GetData(ref byte[] data, out int numBytes, out int numBitsInUseInLastByte)
        {
            // The caller's array is reused when it holds at least count bytes and replaced
            // otherwise; only the first count bytes are written.
            if(data == null || data.Length < count) { data = new byte[count]; }

            if(count <= 0) { numBytes = 0; numBitsInUseInLastByte = 0; return; }

            numBytes = count;
            // An exact fit is reported as 8 rather than 0, which is the form the constructors take
            // for bitsInUseInLastByte.
            numBitsInUseInLastByte = bitCount % SZ_IN_BITS;
            if(numBitsInUseInLastByte == 0) { numBitsInUseInLastByte = SZ_IN_BITS; }
            for(int i = 0; i < count; ++i)
            {
                data[i] = this.data[i];
            }
        }

        public Allocator GetAllocator()
        {
            return alloc;
        }
        public void SetAllocator(Allocator alloc)
        {
            // A null allocator is ignored, so the current strategy stays in place.
            if(alloc == null) { return; }
            this.alloc = alloc;
        }
        public void EnsureBitCapacity(int capacity)
        {
            EnsureByteCapacity(BitToByteCount(capacity));
        }
        public void EnsureByteCapacity(int capacity) // makes sure array is at least at the desired capacity
        {
            if(data.Length >= capacity) { return; } // already at expected capacity
            EnsureCapacity_Internal(capacity);
        }

        private void EnsureCapacity_Internal(int byteCapacity) // grows array if needed
        {
            int newCapacity = data.Length;
            int grown;
            // The allocator is asked repeatedly until the target is met, and the loop stops as
            // soon as a call fails to grow, so an allocator that returns the same size cannot loop
            // forever.
            while(newCapacity < byteCapacity && (grown = alloc.Allocate(newCapacity,byteCapacity)) > newCapacity)
            {
                newCapacity = grown;
            }
            // The old bytes are copied into the larger array; if no growth happened, the array is
            // left as it was.
            if(newCapacity > data.Length)
            {
                byte[] oldData = data;
                data = new byte[newCapacity];
                for(int i = 0; i < oldData.Length; ++i) { data[i] = oldData[i]; }
            }
        }
    }
}
