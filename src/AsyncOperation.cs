/*
 * Runs a start callback, a per-frame tick and an optional finish callback as one operation driven
 * by the game's update events. Run calls the base Run, invokes start, and unless start already
 * completed or canceled the operation, subscribes Update to onUpdate or onFixedUpdate of
 * Singletons.gameUpdate as isFixedUpdate chooses; if gameUpdate is null it cancels instead and
 * returns false. Each tick passes the frame delta to the tick callback and completes with success
 * once it returns true, or at once when there is no tick. Cancel and Complete unsubscribe before
 * delegating to the base.
 */
using UnityEngine;
using System;



public class AsyncOperation : UnhandledOperation
{
	private Action start;
	private Func<float, bool> update;
	private Func<bool, bool> finish;

	private bool isFixedUpdate;


	public AsyncOperation(Action init, Func<float, bool> tick, Func<bool,bool> isDone = null, bool fixedUpdate = false, bool allowInvalidation = true) : base(allowInvalidation)
	{
		this.start = init;
		this.update = tick;
		this.finish = isDone;
		this.isFixedUpdate = fixedUpdate;
	}


	public void Reset(Action init, Func<float, bool> tick, Func<bool,bool> isDone = null, bool fixedUpdate = false)
	{
		this.Reset();

		this.start = init;
		this.update = tick;
		this.finish = isDone;
		this.isFixedUpdate = fixedUpdate;
	}


	private void Update(float deltaTime)
	{
		// When the operation has stopped running while still subscribed, it only detaches itself
		// from the event isFixedUpdate selects.
		if(!this.isRunning)
		{
			if(Singletons.gameUpdate != null)
			{
				if(this.isFixedUpdate)
				{
					Singletons.gameUpdate.onFixedUpdate -= Update;
				}
				else
				{
					Singletons.gameUpdate.onUpdate -= Update;
				}
			}
			return;
		}

		if(this.update != null)
		{
			if(this.update(deltaTime))
			{
				this.CompleteWithSuccess();
			}
		}
		else
		{
			this.CompleteWithSuccess();
		}
	}

	private void CompleteWithSuccess()
	{
		this.Complete(true);
	}


	private void Finish()
	{
		// Runs only after the base Cancel or Complete succeeds; the callback receives wasCanceled,
		// and its return replaces hasSucceeded.
		if(this.finish != null)
		{
			this.hasSucceeded = this.finish(this.wasCanceled);
		}
	}




	public override bool Run()
	{
		if(base.Run())
		{
			this.start.SafeInvoke();

			if(this.wasCompleted || this.wasCanceled)
			{
				return true;
			}

			if(Singletons.gameUpdate != null)
			{
				if(this.isFixedUpdate)
				{
					Singletons.gameUpdate.onFixedUpdate += Update;
				}
				else
				{
					Singletons.gameUpdate.onUpdate += Update;
				}
				return true;
			}

			this.Cancel();
			return false;
		}
		return false;
	}

	public override bool Cancel()
	{
		if(Singletons.gameUpdate != null)
		{
			if(this.isFixedUpdate)
			{
				Singletons.gameUpdate.onFixedUpdate -= Update;
			}
			else
			{
				Singletons.gameUpdate.onUpdate -= Update;
			}
		}

		if(base.Cancel())
		{
			this.Finish();
			return true;
		}
		return false;
	}

	public override bool Complete(bool isSuccess)
	{
		if(Singletons.gameUpdate != null)
		{
			if(this.isFixedUpdate)
			{
				Singletons.gameUpdate.onFixedUpdate -= Update;
			}
			else
			{
				Singletons.gameUpdate.onUpdate -= Update;
			}
		}

		if(base.Complete(isSuccess))
		{
			this.Finish();
			return true;
		}
		return false;
	}
}
