using UnityEngine;
using DarkTonic.MasterAudio;

// 4/20/2015: extracted from different scripts in favor of one that does everything: boolean.
public class NoxAnimationZone : MonoBehaviour {
	/** sound audio will play when playing turning on */
	public PlayAudioParams soundOn;
	/** sound audio will play when playing turning off */
	public PlayAudioParams soundOff;
	/** bool to set on the animator */
	public string boolName = DEFAULT_BOOL_NAME;
	private const string DEFAULT_BOOL_NAME = "bool name";
	private int boolHash;
	private Animator anim;

	private void Start() {
		// The hash is computed once at start, so a later change to boolName has no effect.
		this.boolHash = Animator.StringToHash( this.boolName );
		this.anim = this.GetComponent<Animator>();
		// Begins in the off state whatever the controller's default is.
		this.anim.SetBool( this.boolHash, false );
	}

	private void OnTriggerEnter2D( Collider2D collision ) {
		if ( !collision.CompareTag( "Player" ) ) {
			return;
		}

		this.anim.SetBool( this.boolHash, true );
		this.soundOn.PlayFromStart();
	}

	private void OnTriggerExit2D( Collider2D collision ) {
		if ( !collision.CompareTag( "Player" ) ) {
			return;
		}

		this.anim.SetBool( this.boolHash, false );
		this.soundOff.PlayFromStart();
	}
}
