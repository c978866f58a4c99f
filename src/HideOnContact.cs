using UnityEngine;

/// <summary>
///     Makes the object that this script is attatched to fade out upon contact with a Collider2D
///     which has the tag "Player"
///     Used commonly for disappearing platforms 3/21/2015
/// </summary>
public class HideOnContact : MonoBehaviour {
	/// <summary>
	/// Alpha goes from 1 at time 0 to 0.4 at 0.2 seconds. The last key's time sets how long the
	/// fade runs.
	/// </summary>
	public AnimationCurve curve = AnimationCurve.EaseInOut( 0.0f, 1.0f, 0.2f, 0.4f );
	public SpriteRenderer sprite;
	public SpriteRenderer[] spritesArray;

	private float curveTime = 0.0f;
	private bool goForward = false;
	private float length;

	private void Start() {
		// Fails if the curve has no keys.
		this.length = this.curve.keys[this.curve.length - 1].time;

		if ( this.sprite == null ) {
			this.sprite = this.GetComponent<SpriteRenderer>();
		}

		if ( this.sprite != null ) {
			// 6/30/2015: store a local list of all sprites to modify
			SpriteRenderer[] newSprites = new SpriteRenderer[this.spritesArray.Length + 1];
			System.Array.Copy( this.spritesArray, newSprites, this.spritesArray.Length );

			newSprites[newSprites.Length - 1] = this.sprite;

			this.spritesArray = newSprites;
		}
	}

	private void Update() {
		// Idle once fully faded out or fully restored. Exiting reverses the fade from wherever it
		// has reached.
		if ( this.goForward && this.curveTime >= this.length ) {
			return;
		}
		if ( !this.goForward && this.curveTime <= 0.0f ) {
			return;
		}

		// Time is clamped to the range 0 to length, so a large frame step cannot overshoot the
		// curve.
		this.curveTime += Time.deltaTime * ( this.goForward ? 1.0f : -1.0f );
		if ( this.curveTime > this.length ) {
			this.curveTime = this.length;
		}
		if ( this.curveTime < 0.0f ) {
			this.curveTime = 0.0f;
		}

		float alpha = this.curve.Evaluate( this.curveTime );
		for ( int a = 0; a < this.spritesArray.Length; ++a ) {
			Color clr = this.spritesArray[a].color;
			clr.a = alpha;

			this.spritesArray[a].color = clr;
		}
	}

	private void OnTriggerEnter2D( Collider2D collision ) {
		// note: this script is designed to be flexible and use
		// any tags appropriatly but currently the player is
		// the only game object that should be able to trigger
		// the platforms to dissappear
		if ( collision.CompareTag( "Player" ) ) {
			this.goForward = true;
		}
	}

	private void OnTriggerExit2D( Collider2D collision ) {
		// note: this script is designed to be flexible and use
		// any tags appropriatly but currently the player is
		// the only game object that should be able to trigger
		// the platforms to dissappear
		if ( collision.CompareTag( "Player" ) ) {
			this.goForward = false;
		}
	}
}
