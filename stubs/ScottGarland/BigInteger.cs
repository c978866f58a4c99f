// Stand-in for ScottGarland.BigInteger: an unsigned big integer handing on to System.Numerics.BigInteger,
// read from and written to big-endian bytes and digit strings in any radix from 2 to 36.
using System;
using System.Text;

namespace ScottGarland
{
    public class BigInteger
    {
        private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";

        private readonly System.Numerics.BigInteger value;

        /// <summary>
        /// Reads the bytes as one unsigned big-endian number (the most significant byte first).
        /// </summary>
        public BigInteger(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            value = new System.Numerics.BigInteger(bytes, isUnsigned: true, isBigEndian: true);
        }

        /// <summary>
        /// Parses the digits of an unsigned number in the given radix (2 to 36; letters in either
        /// case).
        /// </summary>
        public BigInteger(string digits, int radix)
        {
            CheckRadix(radix);
            if (string.IsNullOrEmpty(digits))
            {
                throw new FormatException("No digits to parse.");
            }

            System.Numerics.BigInteger parsed = System.Numerics.BigInteger.Zero;
            for (int i = 0; i < digits.Length; i++)
            {
                int digit = Digits.IndexOf(char.ToLowerInvariant(digits[i]));
                if (digit < 0 || digit >= radix)
                {
                    throw new FormatException(string.Format("'{0}' is not a digit in radix {1}.", digits[i], radix));
                }

                parsed = parsed * radix + digit;
            }

            value = parsed;
        }

        /// <summary>
        /// The number's digits in the given radix (2 to 36), letters in lower case, no leading
        /// zeros.
        /// </summary>
        public string ToString(int radix)
        {
            CheckRadix(radix);
            if (value.IsZero)
            {
                return "0";
            }

            StringBuilder builder = new StringBuilder();
            System.Numerics.BigInteger rest = value;
            while (!rest.IsZero)
            {
                rest = System.Numerics.BigInteger.DivRem(rest, radix, out System.Numerics.BigInteger digit);
                builder.Insert(0, Digits[(int)digit]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// The number as unsigned big-endian bytes without leading zero bytes, the form the
        /// byte[] constructor reads.
        /// </summary>
        public byte[] GetBytes()
        {
            return value.ToByteArray(isUnsigned: true, isBigEndian: true);
        }

        private static void CheckRadix(int radix)
        {
            if (radix < 2 || radix > 36)
            {
                throw new ArgumentOutOfRangeException(nameof(radix), "The radix must be from 2 to 36.");
            }
        }
    }
}
