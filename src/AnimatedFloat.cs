/*
 * Plays an AnimationCurve against game time. Start records Time.time, and value evaluates the
 * curve at the elapsed time plus an offset. Stop zeroes that offset. When looping, elapsed time
 * wraps at the last key's time; when clamping, value returns 0 once past the last key.
 */
using UnityEngine;

public class AnimatedFloat {
	public AnimationCurve curve;
	public bool isStarted;
	float startTime;
	float timeOffset;
	bool clampToZero;
	Keyframe lastKey;
	bool loop;

	public AnimatedFloat( AnimationCurve curveParam) : this(curveParam, false) {
	}

	public AnimatedFloat( AnimationCurve curveParam, bool clampToZeroParam ) : this( curveParam, clampToZeroParam, false ) {
	}

	public AnimatedFloat( AnimationCurve curveParam, bool clampToZeroParam, bool doLoop) {
		loop = doLoop;
		curve = curveParam;
		clampToZero = clampToZeroParam;
		// Caches the last key because its time marks the curve's end for clamping, looping and
		// SetTimeToValue. The curve needs at least one key.
		lastKey = curve.keys[curve.keys.Length - 1];
	}

	public void StartIfStopped() {
		if(!isStarted)
			Start();
	}

	public void Start() {
		startTime = Time.time;
		isStarted = true;
	}

	public void Stop() {
		isStarted = false;
		timeOffset = 0;
	}
	// finds the point in a curve where it's greater(if checkHigher is true) or less(if checkHigher is false) than some value
	public void SetTimeToValue( float checkInterval, float valueParam, bool checkHigher ) {
		// Steps forward from time 0 by checkInterval until the curve rises above or falls below
		// valueParam. With an interval of 0.1 it tests 0.1, 0.2 and so on up to just past the last
		// key. If no step matches, timeOffset keeps its previous value.
		float test = 0;
		bool found = false;
		while ( test < lastKey.time && !found ) {
			test += checkInterval;
			if ( checkHigher && curve.Evaluate( test ) > valueParam ) {
				timeOffset = test;
				found = true;
			}
			else if ( !checkHigher && curve.Evaluate( test ) < valueParam ) {
				timeOffset = test;
				found = true;
			}
		}
	}

	public float value {
		get {
			if ( isStarted ) {
				if ( !clampToZero )
					return curve.Evaluate( currentTime );
				else {
					if ( currentTime > lastKey.time )
						return 0;
					else
						return curve.Evaluate( currentTime );
				}
			}
			else
				return 0;
		}
	}

	float currentTime {
		get {
			if ( !loop )
				return Time.time - startTime + timeOffset;
			else
				return ( ( Time.time - startTime ) % lastKey.time ) + timeOffset;
		}
	}
}
