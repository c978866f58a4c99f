/*
 * Packs a decimal number into 16 bits as a signed integer mantissa scaled by ten to the power of
 * minus a 0–3 exponent, so raw values span -8192..8191 and the finest step is 0.001. Float and
 * double inputs go through SetValue(float), which shifts decimal digits left until the value is
 * near an integer. SetValue(int, int) then clamps or rescales the mantissa and exponent into range
 * before packing the bits. Reads unpack both parts and multiply by 0.1 once per exponent step.
 * Conversions are lossy: a value needing more digits is rounded, truncated or clamped.
 */
using System;
using UnityEngine;
using TelmeTra;

internal struct half
{
    private const float DIV_BY_10_SINGLE = 0.1f;
    private const double DIV_BY_10_DOUBLE = 0.1;

    /// <summary>
    /// Bit layout: bits 0–12 hold the mantissa magnitude, bit 13 its sign, and bits 14–15 the
    /// exponent.
    /// </summary>
    public static readonly int MASK_MANTISSA_NEGATIVE_BIT = 1 << 13;
    public static readonly int MASK_MANTISSA_VALUE = (1 << 13) - 1;
    public static readonly int MASK_MANTISSA_COMBINED = MASK_MANTISSA_NEGATIVE_BIT | MASK_MANTISSA_VALUE;

    /// <summary>
    /// Complementing the low 14 bits and cutting to ushort leaves only the top two bits set
    /// (0xC000).
    /// </summary>
    public static readonly int MASK_EXPONENT = (ushort)~MASK_MANTISSA_COMBINED;

    /// <summary>
    /// Shifting those two bits down gives 3, the largest exponent.
    /// </summary>
    public static readonly int MAX_EXPONENT = (ushort)(MASK_EXPONENT >> 14);

    /// <summary>
    /// With MAX_EXPONENT 3 this is 0.001, the smallest step the format can express.
    /// </summary>
    public static readonly float MAXIMUM_PRECISION = 1f / (float)Mathf.Pow(10f, MAX_EXPONENT);

    public static readonly short MAX_MANTISSA_VALUE = (short)Mathf.Abs((short)MASK_MANTISSA_VALUE);
    /// <summary>
    /// Negative values reach -8192, one further than positives, because they store magnitude minus
    /// one.
    /// </summary>
    public static readonly short MIN_MANTISSA_VALUE = (short)(-(MAX_MANTISSA_VALUE + 1));

    public static readonly float MAX_MANTISSA_VALUE_SINGLE = (float)MAX_MANTISSA_VALUE;
    public static readonly double MAX_MANTISSA_VALUE_DOUBLE = (double)MAX_MANTISSA_VALUE;
    public static readonly float MIN_MANTISSA_VALUE_SINGLE = (float)MIN_MANTISSA_VALUE;
    public static readonly double MIN_MANTISSA_VALUE_DOUBLE = (double)MIN_MANTISSA_VALUE;

    public static readonly float PRECISION_TOLERANCE_SINGLE = MAXIMUM_PRECISION;
    public static readonly double PRECISION_TOLERANCE_DOUBLE = (double)PRECISION_TOLERANCE_SINGLE;

    public static readonly MinMax VALUE_RANGE = new MinMax(MIN_MANTISSA_VALUE, MAX_MANTISSA_VALUE);
    /// <summary>
    /// Scaled by 0.1, this gives -819.2..819.1.
    /// </summary>
    public static readonly MinMax EFFECTIVE_RANGE = new MinMax(MIN_MANTISSA_VALUE_SINGLE*DIV_BY_10_SINGLE, MAX_MANTISSA_VALUE_SINGLE*DIV_BY_10_SINGLE);

    public const int SIZE_BYTES = 2;
    public const int NUM_TOTAL_BITS = sizeof(ushort) * 8;
    /// <summary>
    /// The 14 bits include the sign bit at offset 13.
    /// </summary>
    public const int NUM_BITS_MANTISSA = 16 - 2;
    public const int NUM_BITS_EXPONENT = 2;

    public const int BIT_OFFSET_LEFT_MANTISSA = 0;
    public const int BIT_OFFSET_LEFT_MANTISSA_NEGATIVE_BIT = NUM_BITS_MANTISSA - 1;
    public const int BIT_OFFSET_LEFT_EXPONENT = NUM_BITS_MANTISSA;

    private const int BIT_OFFSET_RIGHT_MANTISSA_VALUE = 3;

    private ushort val;

    public half(ushort binary)
    {
        val = binary;
    }

    public half(byte[] binary) : this(binary, 0) { }
    public half(byte[] binary, int index)
    {
        // BitConverter uses the machine's byte order, matching GetBinary, so the two round-trip on
        // the same platform.
        val = BitConverter.ToUInt16(binary, index);
    }

    public half(float v)
    {
        val = 0;
        SetValue(v);
    }

    public half(double v) : this((float)v) {}

    public half(int exponent, int mantissa)
    {
        val = 0;
        SetValue(exponent, mantissa);
    }

    public short GetMantissa()
    {
        bool isNegative;
        int mantissa = GetMantissaIntAbs(out isNegative);
        return (isNegative) ? (short)(-mantissa) : (short)mantissa;
    }

    public int GetMantissaInt32()
    {
        bool isNegative;
        int mantissa = GetMantissaIntAbs(out isNegative);
        return (isNegative) ? -mantissa : mantissa;
    }

    /// <summary>
    /// Masks out the 13-bit magnitude and reads the sign flag separately from it.
    /// </summary>
    private int GetMantissaIntAbs(out bool isNegative)
    {
        int mantissa = (val >> BIT_OFFSET_LEFT_MANTISSA) & MASK_MANTISSA_VALUE;
        isNegative = (val & MASK_MANTISSA_NEGATIVE_BIT) != 0;
        // Negatives store magnitude minus one, so field 0 decodes to -1 and field 8191 to -8192.
        if(isNegative)
        {
            int minAbs = -MIN_MANTISSA_VALUE;
            if(mantissa >= minAbs)
            {
                mantissa = minAbs;
            }
            else
            {
                mantissa += 1;
            }
        }
        else if(mantissa > MAX_MANTISSA_VALUE)
        {
            mantissa = MAX_MANTISSA_VALUE;
        }
        return mantissa;
    }

    public ushort GetExponent()
    {
        return (ushort)GetExponentInt32();
    }

    public int GetExponentInt32()
    {
        // The exponent is the top two bits of a ushort, so the shift yields 0..3.
        return val >> BIT_OFFSET_LEFT_EXPONENT;
    }

    public ushort GetRawValue()
    {
        return val;
    }

    public byte[] GetBinary()
    {
        return BitConverter.GetBytes(val);
    }

    /// <summary>
    /// Repeated multiplication by 0.1 gives results close to, not exactly, the decimal value; field
    /// 125 with exponent 2 gives about 1.25.
    /// </summary>
    public float GetSingle()
    {
        float v = GetMantissaInt32();
        for(int exp = GetExponentInt32(); exp > 0; --exp)
        {
            v *= DIV_BY_10_SINGLE;
        }
        return v;
    }

    public double GetDouble()
    {
        double v = GetMantissaInt32();
        for(int exp = GetExponentInt32(); exp > 0; --exp)
        {
            v *= DIV_BY_10_DOUBLE;
        }
        return v;
    }

    public void SetValue(double v)
    {
        SetValue((float)v);
    }

    /// <summary>
    /// Example: 1.25 becomes 12.5 then 125, an integer after two steps, and is stored as mantissa
    /// 125 with exponent 2. For 0.1234 the loop stops at 3 steps with 123.4, which truncates to
    /// 123, or 0.123.
    /// </summary>
    public void SetValue(float v)
    {
        int mantissa = 0;
        float tolerance = PRECISION_TOLERANCE_SINGLE;
        // The counter named mantissa here counts decimal shifts and is passed as the exponent
        // below.
        while(!v.IsApproxEqual(Mathf.Floor(v), tolerance) && mantissa < MAX_EXPONENT)
        {
            float next = v*10f;
            // Each step that pushes the scaled value past 10 loosens the near-integer test
            // tenfold, keeping it in step with the digits moved left.
            if(next > 10f)
            {
                tolerance *= 10f;
            }
            // If another shift would exceed 8191, the current value is rounded instead; 1000.7
            // becomes 1001 with exponent 0.
            if(next > MAX_MANTISSA_VALUE_SINGLE)
            {
                v = Mathf.Round(v);
                break;
            }
            v = next;
            ++mantissa;
        }
        // The cast truncates toward zero any fraction left after the loop.
        SetValue(mantissa, (int)v);
    }

    public void SetValue(int exponent, int mantissa)
    {
        bool isNegative = mantissa < 0;
        mantissa = Mathf.Abs(mantissa);

        // A negative mantissa may reach magnitude 8192, while a positive one may reach only 8191.
        int maxMantissa = isNegative ? -MIN_MANTISSA_VALUE : MAX_MANTISSA_VALUE;
        float measuredMantissa = isNegative ? -MIN_MANTISSA_VALUE_SINGLE : MAX_MANTISSA_VALUE_SINGLE;

        if(mantissa > maxMantissa)
        {
            int exp = exponent;
            float v = mantissa;
            // Drops decimal digits while lowering the exponent; mantissa 12345 at exponent 2
            // becomes 1234 at exponent 1, i.e. 123.4. If the exponent reaches 0 and the value is
            // still too large, it clamps, so 10000 at exponent 0 stores 8191.
            for(; v > measuredMantissa && exp > 0; v *= DIV_BY_10_SINGLE, --exp);
            if(v > measuredMantissa)
            {
                mantissa = maxMantissa;
                exponent = exp;
            }
            else
            {
                mantissa = (int)v;
                exponent = exp;
            }
        }
        // A negative exponent is used by its absolute value, so -2 acts as 2.
        if(exponent < 0)
        {
            exponent = -exponent;
        }
        // Exponents above 3 shift the extra places into the mantissa; 500 at exponent 5 becomes 5
        // at exponent 3, i.e. 0.005. Once the magnitude drops below 1, it becomes 0.
        if(exponent > MAX_EXPONENT)
        {
            float v = mantissa;
            for(int exp = exponent - MAX_EXPONENT; exp > 0; --exp)
            {
                v *= DIV_BY_10_SINGLE;
                if(!v.IsApproxOrMore(1f, PRECISION_TOLERANCE_SINGLE) && !v.IsApproxOrLess(-1f, PRECISION_TOLERANCE_SINGLE))
                {
                    v = 0f;
                    break;
                }
            }
            mantissa = (int)v;
            exponent = MAX_EXPONENT;
        }

        int negativeFlag = (isNegative) ? MASK_MANTISSA_NEGATIVE_BIT : 0;
        // Storing magnitude minus one for negatives lets the 13 bits reach -8192.
        mantissa = (isNegative ? mantissa - 1 : mantissa) & MASK_MANTISSA_VALUE;

        val = (ushort)((mantissa << BIT_OFFSET_LEFT_MANTISSA) | (exponent << BIT_OFFSET_LEFT_EXPONENT) | negativeFlag);
    }

    public static explicit operator float(half obj)
    {
        return obj.GetSingle();
    }

    public static explicit operator double(half obj)
    {
        return obj.GetDouble();
    }

    public static explicit operator half(float obj)
    {
        return new half(obj);
    }

    public static explicit operator half(double obj)
    {
        return new half(obj);
    }

    /// <summary>
    /// Compares raw bits, so equal values with different encodings, such as 1 at exponent 0 and 10
    /// at exponent 1, are unequal.
    /// </summary>
    public override bool Equals(object obj)
    {
        if(obj is half other)
        {
            return val == other.val;
        }
        // ushort.Equals(object) is true only for a boxed ushort with the same value.
        return val.Equals(obj);
    }

    public override int GetHashCode()
    {
        return val.GetHashCode();
    }

    public override string ToString()
    {
        return ((float)this).ToString();
    }

    public string ToString(string format)
    {
        return ((float)this).ToString(format);
    }

    public string ToString(string format, IFormatProvider provider)
    {
        return ((float)this).ToString(format, provider);
    }

    public static float GetValueSingle(short mantissa, ushort exponent)
    {
        float v = mantissa;
        for(; exponent > 0; --exponent)
        {
            v *= DIV_BY_10_SINGLE;
        }
        return v;
    }

    public static double GetValueDouble(short mantissa, ushort exponent)
    {
        double v = mantissa;
        for(; exponent > 0; --exponent)
        {
            v *= DIV_BY_10_DOUBLE;
        }
        return v;
    }

    /// <summary>
    /// Returns without writing when str is null. Otherwise it appends the decoded parts and both
    /// float and double results, computed through the static helpers.
    /// </summary>
    public void Log(ref BishopString str)
    {
        if(str == null)
        {
            return;
        }
        short mantissa = GetMantissa();
        ushort exponent = GetExponent();
        str.Append("mantissa: ");
        str.Append(mantissa);
        str.Append(", exponent: e-");
        str.Append(exponent);
        str.Append(", value (single): ");
        str.Append(GetValueSingle(mantissa, exponent));
        str.Append(", value (double): ");
        str.Append(GetValueDouble(mantissa, exponent));
    }
}
