using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public struct ApproxFloat {

	public const float DEFAULT_PRECISION = 0.01f;

	//val = round(f); to get stored value multiply val by prec(ision)
	private int val;
	private float prec;
	private float mul;//used as a shortcut for dividing

	// ########################################################
	// No fancy default params :c
	// ########################################################
	private ApproxFloat(float f, float prec, float mul){
		this.prec = prec;
		this.mul = mul;
		// A struct constructor must assign every field before calling an instance method like
		// CalculateValue.
		val = 0;
		val = CalculateValue(f);
	}
	private ApproxFloat(int v, float p, float m){
		val = v;
		prec = p;
		mul = m;
	}

	
	/// <summary>Instantiate a new imprecision allowing float</summary>
	public ApproxFloat(float f, float prec = DEFAULT_PRECISION){
		// A negative precision is used by its absolute value, and anything within 0.001 of zero
		// falls back to 0.01 to avoid dividing by zero.
		if(prec < 0){
			prec = -prec;
		}
		this.prec = prec.IsApproxEqual(0, 0.001f) ? DEFAULT_PRECISION : prec;
		this.mul = 1 / this.prec;
		val = 0;
		val = CalculateValue(f);
	}
	/// <summary>Create a unsafe sorting copy of ApproxFloat</summary>
	public static ApproxFloat CreateQuickUnsafe(float val, float prec = DEFAULT_PRECISION){
		// Skips the sign and zero checks, so a zero precision makes mul infinite.
		return new ApproxFloat(val, prec, 1 / prec);
	}

	/// <summary>Get approximate value stored in the structure</summary>
	public float Get(){
		return val * prec;
	}
	/// <summary>Set approximate value</summary>
	public void Set(float f){
		val = CalculateValue(f);
	}

	/// <summary>the unsafe fast compare method for integral structure fields comparison, does not check for type or the illusion of other ApproxFloat field</summary>
	public int CompareToQuickUnsafe(ApproxFloat other){
		// Subtracting can overflow when the stored ints are far apart with opposite signs,
		// flipping the sign of the result.
		return val - other.val;
	}

	/// <summary>Calculate the 'integral value' that is to be stored, which represents the approximation of passed float</summary>
	public int CalculateValue(float f){
		// Clamping keeps the product inside int range before rounding.
		return Mathf.RoundToInt(Mathf.Clamp(f, CalculateMinValue(), CalculateMaxValue()) * mul);
	}
	/// <summary>Calculate the minimum floating point value that can be returned by Get</summary>
	public float CalculateMinValue(){
		return int.MinValue * prec;
	}
	/// <summary>Calculate the maximum floating point value that can be returned by Get</summary>
	public float CalculateMaxValue(){
		return int.MaxValue * prec;
	}

	public override int GetHashCode() {
		// Equals uses a 0.001 tolerance that is not transitive, so only a constant hash stays
		// consistent with it for every precision.
		return 0;
	}
	public override bool Equals(object obj) {
		if(obj is ApproxFloat){
			var other = (ApproxFloat) obj;
			// Equality uses a fixed 0.001 tolerance on the reconstructed floats, independent of
			// each value's own precision.
			return Get().IsApproxEqual(other.Get(), 0.001f);
		}
		if(obj is float){
			return Get().IsApproxEqual((float) obj, 0.001f);
		}
		return false;
	}
	public override string ToString() {
		return Get().ToString();
	}
	public string ToString(string format) {
		return Get().ToString(format);
	}

	// General Conversions
	public static explicit operator ApproxFloat (float f) {
		// The explicit cast always uses the default precision of 0.01.
		return CreateQuickUnsafe (f);
	}
	public static explicit operator float (ApproxFloat f) {
		return f.Get ();
	}

	// Equality
	public static bool operator ==(ApproxFloat a, ApproxFloat b) {
		return a.Equals(b);
	}
	public static bool operator !=(ApproxFloat a, ApproxFloat b) {
		return !a.Equals(b);
	}
	public static bool operator ==(ApproxFloat a, float b) {
		return a.Get().IsApproxEqual(b, 0.001f);
	}
	public static bool operator !=(ApproxFloat a, float b) {
		return !a.Get ().IsApproxEqual (b, 0.001f);
	}

	public static bool operator ==(float a, ApproxFloat b) {
		return b.Get ().IsApproxEqual (a, 0.001f);
	}
	public static bool operator !=(float a, ApproxFloat b) {
		return !b.Get ().IsApproxEqual (a, 0.001f);
	}
	
	//not overloading all the others, not needed ^-^

	public static readonly ApproxFloatCmprer COMPARER = new ApproxFloatCmprer();
}


public class ApproxFloatCmprer : IEqualityComparer<ApproxFloat> {

	public bool Equals(ApproxFloat x, ApproxFloat y){
		return x == y;
	}
	public int GetHashCode(ApproxFloat obj) {
		return obj.GetHashCode();
	}
}
