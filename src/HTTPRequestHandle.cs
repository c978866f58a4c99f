using UnityEngine;
using System.Collections;

/// <summary>
/// <see cref="HTTPRequestHandle"/> class encapsulates a request to a web-server and tracks the progress of said request.
/// </summary>
public class HTTPRequestHandle : UnhandledOperation {

	// ################################################
	// API
	// ################################################

	/// <summary>WWW object representing the request</summary>
	public WWW targetRequest { get; private set; }

	/// <summary>Construct a new tracker with a given timeout</summary>
	/// <param name="request">WWW object used to load data from the specified URL</param>
	/// <param name="timeout">Maximum time to leave the request alive, can be "Mathf.Infinity"</param>
	/// <param name="runner">Monobehvior that will be used to start the request coroutine</param>
	public HTTPRequestHandle(WWW request, float timeout, System.Action<HTTPRequestHandle> onFinish = null, MonoBehaviour runner = null, bool allowInvalidation = true) : base(allowInvalidation){
		//if runner null, use GU(if GU destroyed, so is this object)
		targetRunner = runner == null ? Singletons.gameUpdate : runner;
		targetRequest = request;
		requestTimeout = timeout;
		coroutine = null;
		timer = new TimerWrapper();
		onFinished = onFinish;
	}

	/// <summary>Start the request if not yet completed/canceled</summary>
	/// <returns>True if successful</returns>
	public override bool Run(){
		if(base.Run()){
			// All three are needed: the runner hosts the coroutine, the request is awaited, and
			// GameUpdate drives the timeout timer.
			if(targetRunner == null || targetRequest == null || Singletons.gameUpdate == null){
				Cancel();
				return false;
			}
			// Start the coroutine to track the progress of the request
			if(coroutine == null){
				// A second Run after Reset starts a fresh coroutine because Reset nulls this
				// field.
				coroutine = targetRunner.StartCoroutine(ProcessRequest());
			}
			// Start timing out the request, if the request doesn't already have a timer
			if(!timer.IsRunningSafe()){
				// Mathf.Infinity is accepted as a timeout, giving a timer that in practice never
				// fires.
				timer.StartAutoTimer(requestTimeout, OnTimeout);
			}
			return true;
		}
		return false;
	}

	/// <summary>Complete the request if not yet alredy done so</summary>
	/// <returns>True if successful</returns>
	public override bool Complete(bool isSuccess){
		if(base.Complete(isSuccess)){
			Finish();
			return true;
		}
		return false;
	}

	/// <summary>Cancel the request if not yet alredy done so</summary>
	/// <returns>True if successful</returns>
	public override bool Cancel(){
		if(base.Cancel()){
			Finish();
			return true;
		}
		return false;
	}

	/// <summary>Reset the request to allow it to be restarted</summary>
	public override void Reset(){
		base.Reset();
		// Reset cancels through Cancel, which already stops the coroutine and timer; nulling here
		// keeps the next Run from skipping the start.
		coroutine = null;
	}

	// ################################################
	// Internal functions and variables
	// ################################################

	// Variables ------------------------------
	private MonoBehaviour targetRunner;
	private float requestTimeout;
	private Coroutine coroutine;
	private TimerWrapper timer;

	/// <summary>Action to perform when this operation is finished for any reason.</summary>
	private System.Action<HTTPRequestHandle> onFinished;

	// Functions ------------------------------
	/// <summary>Wait for the request to complete and update the status of this operation when it does</summary>
	private IEnumerator ProcessRequest(){
		// Complete is ignored if the operation was already cancelled or timed out, since
		// base.Complete needs isRunning.
		yield return targetRequest;
		// Only Complete if still running
		Complete(string.IsNullOrEmpty(targetRequest.error));
	}

	/// <summary>Fail the request when it timed out</summary>
	private void OnTimeout(){
		// A timeout counts as a failed completion rather than a cancel, so hasSucceeded is false
		// and wasCompleted is true.
		Complete(false);
	}

	/// <summary>Remove references and cleanup</summary>
	private void Finish(){
		if(targetRunner != null && coroutine != null){
			targetRunner.StopCoroutine(coroutine);
		}
		coroutine = null;
		timer.SafeCancel();
		// The callback receives this handle so it can read targetRequest and hasSucceeded; it runs
		// for success, failure and cancel alike.
		onFinished.SafeInvoke(this);
	}
}
