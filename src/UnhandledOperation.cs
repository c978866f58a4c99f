using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// <see cref="UnhandledOperation"/> class represents an operation that is still running until explicitly stopped.
/// It has base methods for running, canceling and completing the operation.
/// </summary>
public class UnhandledOperation {

	// ################################################
	// API
	// ################################################

	// Public variables -----------------------
	public bool isRunning { get; protected set; }
	public bool wasCanceled { get; protected set; }
	public bool wasCompleted { get; protected set; }
	public bool hasSucceeded { get; protected set; }

	// Constructor ----------------------------
	// By default operations are registered so that InvalidateAllOperations can cancel them.
	public UnhandledOperation(bool allowInvalidation = true) {
		// The assignment inside the condition stores the flag and tests it at once, so only
		// operations created with allowInvalidation join the static list.
		if(canBeInvalidated = allowInvalidation){
			s_InvalidatableOperations.Add(this);
		}
	}

	// Destructor ----------------------------
	~UnhandledOperation() {
		// Operations held in the static list stay reachable, so this finalizer only runs for ones
		// already removed from it by InvalidateAllOperations.
		if(canBeInvalidated){
			s_InvalidatableOperations.Remove(this);
		}
		Cancel();
	}

	// Methods --------------------------------
	/// <summary>Start the operation if it hasn't been completed/canceled</summary>
	/// <returns>True if successful</returns>
	public virtual bool Run(){
		if(!wasCompleted && !wasCanceled){
			isRunning = true;
			return true;
		}
		return false;
	}

	/// <summary>Stop the operation if it is running</summary>
	/// <returns>True if successful</returns>
	public virtual bool Cancel(){
		// Cancel only acts while running, so cancelling a finished or never-started operation
		// returns false and leaves its flags alone.
		if(isRunning){
			isRunning = false;
			wasCanceled = true;
			wasCompleted = false;
			hasSucceeded = false;
			return true;
		}
		return false;
	}

	/// <summary>Stop the operation is it is running</summary>
	/// <returns>True if successful</returns>
	public virtual bool Complete(bool isSuccess){
		// Completing is only possible from the running state; a cancelled operation cannot later
		// be marked completed.
		if(isRunning){
			isRunning = false;
			wasCompleted = true;
			hasSucceeded = isSuccess;
			return true;
		}
		return false;
	}

	/// <summary>Reset the operation to allow it to be restarted</summary>
	public virtual void Reset(){
		// Cancel goes first so overrides can release timers and fire end callbacks before every
		// flag is cleared for a restart.
		Cancel();
		isRunning = false;
		wasCanceled = false;
		wasCompleted = false;
		hasSucceeded = false;
	}

	// Static functions -----------------------
	/// <summary>Cancel all the invalidatable operations</summary>
	public static void InvalidateAllOperations(){
		// Walking backwards keeps the indices valid while entries are removed, and a Cancel
		// override that touches the list only shifts entries already visited.
		for(int i = s_InvalidatableOperations.Count-1; i >= 0; --i){
			if(s_InvalidatableOperations[i] != null && s_InvalidatableOperations[i].canBeInvalidated){
				s_InvalidatableOperations[i].Cancel();
			}
			// remove all, since even if the invalidatableOperation is not poper, canBeInvalidated set to true, set to false and then we remove it from the list
			s_InvalidatableOperations.RemoveAt(i);
		}
	}
	
	// ################################################
	// Internal functions and variables
	// ################################################

	// Variables ------------------------------
	private bool canBeInvalidated;
	private static List<UnhandledOperation> s_InvalidatableOperations = new List<UnhandledOperation>();

	// ################################################
	// Wrapper
	// ################################################
	/// <summary>Wrapper class that allows for easy use in other classes.</summary>
	public class Wrapper {

		// Public variables ---------------------
		/// <summary>Current op</summary>
		public UnhandledOperation operation;

		// Queue --------------------------------
		/// <summary>Operations queue</summary>
		private Queue<UnhandledOperation> queue;

		// Constructors -------------------------

		public Wrapper(){
			operation = null;
			queue = new Queue<UnhandledOperation>();
		}
		public Wrapper(UnhandledOperation op){
			operation = op;
			queue = new Queue<UnhandledOperation>();
		}

		// Reset / Cancel
		/// <summary>Cancel the whole queue</summary>
		public void SafeCancel(){
			// Each call cancels the current operation and advances; the loop stops once the queue
			// is empty, leaving the last dequeued operation cancelled in place.
			while(Next(true)){}
		}
		/// <summary>Reset the whole queue</summary>
		public void SafeReset(){
			// The current operation is reset before the first Next, so a wrapper with an empty
			// queue still resets it; Next(false) advances without cancelling.
			do{
				operation.SafeReset();
			} while (Next(false));
		}

		/// <summary>Is operation running check</summary>
		public bool IsRunningSafe(){ return operation.IsRunningSafe();}

		
		/// <summary>Add an operation to the queue</summary>
		public void Queue(UnhandledOperation op){
			if(op != null){
				queue.Enqueue(op);
			}
		}
		/// <summary>Move to the next operation in the queue(if any)</summary>
		/// <param name="cancelCurrent">Should cancel the current(if any) op</param>
		public bool Next(bool cancelCurrent = true){
			if(cancelCurrent){
				// The current operation must be non-null here, so the default constructor needs an
				// operation assigned before Next or SafeCancel is called.
				operation.SafeCancel();
			}
			if(queue.Count > 0){
				operation = queue.Dequeue();
				return true;
			}
			return false;
		}
	}

	/// <summary>Generic wrapper class that allows for easy use in other classes.</summary>
	public class Wrapper<OpType> where OpType : UnhandledOperation {

		// Public variables ---------------------
		public OpType operation;

		// Queue --------------------------------
		private Queue<OpType> queue;

		// Constructors -------------------------

		public Wrapper(){
			operation = null;
			queue = new Queue<OpType>();
		}
		public Wrapper(OpType op){
			operation = op;
			queue = new Queue<OpType>();
		}

		// Reset / Cancel
		/// <summary>Cancel the whole queue</summary>
		public void SafeCancel(){
			// Same draining loop as the non-generic wrapper: cancel, advance, stop when the queue
			// is empty.
			while(Next(true)){}
		}
		/// <summary>Reset the whole queue</summary>
		public void SafeReset(){
			do{
				operation.SafeReset();
			} while (Next(false));
		}

		/// <summary>Is operation running check</summary>
		public bool IsRunningSafe(){ return operation.IsRunningSafe();}


		/// <summary>Add an operation to the queue</summary>
		public void Queue(OpType op){
			if(op != null){
				queue.Enqueue(op);
			}
		}
		/// <summary>Move to the next operation in the queue(if any)</summary>
		/// <param name="cancelCurrent">Should cancel the current(if any) op</param>
		public bool Next(bool cancelCurrent = true){
			if(cancelCurrent){
				operation.SafeCancel();
			}
			if(queue.Count > 0){
				operation = queue.Dequeue();
				return true;
			}
			return false;
		}
	}
}
