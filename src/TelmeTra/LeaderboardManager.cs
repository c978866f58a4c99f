/*
 * Keeps one leaderboard request running at a time for a single active user, against a backend
 * picked on first access. Each public request checks its inputs, wraps the caller's callback in
 * callback data that holds fallback and cancel values, and gives a run delegate to
 * QueueOrRunOperation. That method either starts the request now and marks the manager busy, or
 * parks it on onBecomeAvailable. When the running request finishes, is canceled or times out,
 * NotifyOfOperationFinished clears the busy flag and the parked requests re-enter
 * QueueOrRunOperation in turn. A per-season cache of the current user's own entry answers score
 * reads and is updated after successful submissions. Switching user cancels waiting requests,
 * clears the cache and checks the privilege again.
 */
using System;
using System.Collections.Generic;

namespace TelmeTra
{
    /// <summary>
    /// Concrete backends derive from this class and implement the abstract hooks near the end.
    /// Callers get the single instance through GetInstance.
    /// </summary>
    public abstract class LeaderboardManager
    {
        /// <summary>
        /// Outcome codes passed to callers. Some argument failures are also reported as
        /// InvalidUser, for example a bad start rank or count in FetchScoresForRanks.
        /// </summary>
        public enum EResult
        {
            Success,
            NoUpdateRequired,
            Canceled,
            InvalidUser,
            NotAllowed,
            NoConnection,
            ServiceUnavailable,
            FeatureNotSupported,

            MiscFailure,
            TooManyRequests,
            UserIsNotConnected,
        }

        /// <summary>
        /// Cache value for one leaderboard and season of the current user. isRankUpToDate is false
        /// when a submission returned a rank below the minimum, and then GetOrRefreshCachedScore
        /// fetches again instead of serving the entry.
        /// </summary>
        public class CachedData
        {
            public LeaderboardEntry entry;
            public bool isRankUpToDate { get; internal set; }
        }

        /// <summary>
        /// Everything a QueueOperation needs to hook into its manager: the manager whose events it
        /// joins, the delegate it was parked with on onBecomeAvailable, and the handlers for its
        /// own cancellation and for a queue-wide clear. The fields are readonly, so SetCallbacks
        /// replaces the whole object.
        /// </summary>
        public class QueuedOperationData
        {
            public readonly LeaderboardManager registeredInstance;
            public readonly Action registeredCallback;
            public readonly Action onQueueCleared;
            public readonly Action onCancel;
            public readonly bool isDummy;

            /// <summary>
            /// Dummy form with no manager and no handlers. QueueOperation then acts as a plain
            /// run/complete state with no event subscriptions, which suits requests that never
            /// wait.
            /// </summary>
            public QueuedOperationData()
            {
                registeredInstance = null;
                registeredCallback = null;
                onCancel = null;
                onQueueCleared = null;
                isDummy = true;
            }

            public QueuedOperationData(LeaderboardManager instance, Action registeredCallback, Action onCancel, Action onQueueCleared)
            {
                this.registeredInstance = instance;
                this.registeredCallback = registeredCallback;
                this.onQueueCleared = onQueueCleared;
                this.onCancel = onCancel;
                this.isDummy = false;
            }
        }

        /// <summary>
        /// Tracks how long one request waits for the manager to become free. While running it is
        /// subscribed to the manager's onQueueCleared. Completing it (the request left the wait to
        /// run) or canceling it (the request was dropped while waiting) removes that subscription.
        /// Canceling also removes the parked run delegate and fires onCancel.
        /// </summary>
        public class QueueOperation : UnhandledOperation
        {
            QueuedOperationData lbOp;

            internal QueueOperation(QueuedOperationData data, bool allowInvalidation = false) : base(allowInvalidation)
            {
                lbOp = data;
            }

            /// <summary>
            /// Null data never runs. A non-dummy entry needs a manager, and it joins onQueueCleared
            /// only when base.Run succeeds, so a refused start leaves no subscription behind.
            /// </summary>
            public override bool Run()
            {
                if (lbOp == null)
                {
                    return false;
                }

                if (lbOp.isDummy)
                {
                    return base.Run();
                }

                if (lbOp.registeredInstance != null && base.Run())
                {
                    lbOp.registeredInstance.onQueueCleared += lbOp.onQueueCleared;
                    return true;
                }

                return false;
            }

            public override bool Complete(bool isSuccess)
            {
                // After this, the request has left the wait normally. Removing the clear handler
                // means a later CancelAllQueuedOperations no longer reaches it.
                if (base.Complete(isSuccess))
                {
                    if (!lbOp.isDummy)
                    {
                        lbOp.registeredInstance.onQueueCleared -= lbOp.onQueueCleared;
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Unsubscribes both the parked run delegate and the clear handler, then runs onCancel,
            /// which in QueueOrRunOperation hands the cancel values to the caller. The delegate
            /// removal only matches because QueueOrRunOperation subscribes the same delegate
            /// instance it passed to SetCallbacks.
            /// </summary>
            public override bool Cancel()
            {
                if (base.Cancel())
                {
                    if (!lbOp.isDummy)
                    {
                        lbOp.registeredInstance.onBecomeAvailable -= lbOp.registeredCallback;
                        lbOp.registeredInstance.onQueueCleared -= lbOp.onQueueCleared;
                        lbOp.onCancel.SafeInvoke();
                    }

                    return true;
                }

                return false;
            }

            /// <summary>
            /// Swaps in real handlers and keeps the manager. QueueOrRunOperation must call this
            /// before Run, because Run subscribes whatever onQueueCleared is present at that
            /// moment. Calling it after Run would leave the old handler subscribed while Complete
            /// and Cancel try to remove the new one.
            /// </summary>
            internal void SetCallbacks(Action callback, Action onCancel, Action onQueueCleared)
            {
                lbOp = new QueuedOperationData(lbOp.registeredInstance, callback, onCancel, onQueueCleared);
            }
        }

        /// <summary>
        /// Holds a caller's callback plus the values to deliver, and delivers them at most once
        /// until Reset. An Operation can reach delivery along several paths (complete, cancel,
        /// timeout, the queue's onCancel). All of them go through ExecuteOnce, so only the first
        /// one reaches the caller.
        /// </summary>
        public abstract class OpCallbackData
        {
            bool wasExecuted;

            protected abstract void Exec_Internal(ECallbackResult result);
            protected abstract void Reset_Internal();

            protected OpCallbackData()
            {
                wasExecuted = false;
            }

            /// <summary>
            /// The flag is set before the callback runs. If the callback itself causes another
            /// delivery, for example by canceling its own operation, ExecuteOnce ignores that
            /// second delivery.
            /// </summary>
            public void Execute(ECallbackResult result)
            {
                wasExecuted = true;
                Exec_Internal(result);
            }

            public void ExecuteOnce(ECallbackResult result)
            {
                if (wasExecuted)
                {
                    return;
                }

                Execute(result);
            }

            /// <summary>
            /// Re-arms delivery and lets the subclass forget any stored result. The
            /// Operation&lt;DataType&gt; constructor calls this.
            /// </summary>
            public void Reset()
            {
                wasExecuted = false;
                Reset_Internal();
            }

            /// <summary>
            /// The reason for a delivery. The subclasses shown only check for Canceled. Failure,
            /// TimedOut and a Success without SetResult all deliver the fallback values.
            /// </summary>
            public enum ECallbackResult
            {
                Success,
                Failure,
                Canceled,
                TimedOut,
            }
        }

        /// <summary>
        /// No-op callback data for requests that were already answered on the spot, such as those
        /// rejected by validation or served from the cache. Delivering through it does nothing, so
        /// the caller is never called twice.
        /// </summary>
        public class DummyOpCallbackData : OpCallbackData
        {
            public DummyOpCallbackData() : base() { }

            protected override void Reset_Internal()
            {
            }

            protected override void Exec_Internal(ECallbackResult result)
            {
            }
        }

        /// <summary>
        /// Callback data with two arguments. Values stored with SetResult take priority. Without
        /// them, Canceled delivers the cancel values and any other result delivers the fallback
        /// values. For example, with fallbacks (MiscFailure, null) and cancel values (Canceled,
        /// null), a timeout before the backend reported gives callback(MiscFailure, null), and a
        /// cancel gives callback(Canceled, null).
        /// </summary>
        public class OpCallbackData2<Arg0, Arg1> : OpCallbackData
        {
            Arg0 p0;
            Arg1 p1;

            Arg0 fallback0, cancel0;
            Arg1 fallback1, cancel1;

            Action<Arg0, Arg1> callback;
            bool wasResultSet;

            public OpCallbackData2(Action<Arg0, Arg1> callback, Arg0 a0fallback, Arg1 a1fallback, Arg0 a0cancel, Arg1 a1cancel)
            {
                this.callback = callback;

                fallback0 = a0fallback;
                fallback1 = a1fallback;

                cancel0 = a0cancel;
                cancel1 = a1cancel;

                wasResultSet = false;
            }

            /// <summary>
            /// Only stores the values; the callback waits until the Operation completes, is
            /// canceled or times out. A later call overwrites an earlier one.
            /// </summary>
            public void SetResult(Arg0 a0, Arg1 a1)
            {
                p0 = a0;
                p1 = a1;
                wasResultSet = true;
            }

            protected override void Reset_Internal()
            {
                wasResultSet = false;
            }

            /// <summary>
            /// A stored result wins over the kind of result, so SetResult followed by a cancel
            /// still delivers the stored values. QueueOrRunOperation's onCancel relies on this by
            /// storing the cancel values first.
            /// </summary>
            protected override void Exec_Internal(ECallbackResult result)
            {
                if (wasResultSet)
                {
                    callback.SafeInvoke(p0, p1);
                }
                else if (result == ECallbackResult.Canceled)
                {
                    callback.SafeInvoke(cancel0, cancel1);
                }
                else
                {
                    callback.SafeInvoke(fallback0, fallback1);
                }
            }
        }
        /// <summary>
        /// Three-argument form with the same priority as OpCallbackData2: stored result first, then
        /// the cancel values on Canceled, then the fallback values.
        /// </summary>
        public class OpCallbackData3<Arg0, Arg1, Arg2> : OpCallbackData
        {
            Arg0 p0;
            Arg1 p1;
            Arg2 p2;

            Arg0 fallback0, cancel0;
            Arg1 fallback1, cancel1;
            Arg2 fallback2, cancel2;

            Action<Arg0, Arg1, Arg2> callback;
            bool wasResultSet;

            public OpCallbackData3(Action<Arg0, Arg1, Arg2> callback, Arg0 a0fallback, Arg1 a1fallback, Arg2 a2fallback, Arg0 a0cancel, Arg1 a1cancel, Arg2 a2cancel) : base()
            {
                this.callback = callback;

                fallback0 = a0fallback;
                fallback1 = a1fallback;
                fallback2 = a2fallback;

                cancel0 = a0cancel;
                cancel1 = a1cancel;
                cancel2 = a2cancel;

                wasResultSet = false;
            }

            public void SetResult(Arg0 a0, Arg1 a1, Arg2 a2)
            {
                p0 = a0;
                p1 = a1;
                p2 = a2;
                wasResultSet = true;
            }

            protected override void Reset_Internal()
            {
                wasResultSet = false;
            }

            protected override void Exec_Internal(ECallbackResult result)
            {
                if (wasResultSet)
                {
                    callback.SafeInvoke(p0, p1, p2);
                }
                else if (result == ECallbackResult.Canceled)
                {
                    callback.SafeInvoke(cancel0, cancel1, cancel2);
                }
                else
                {
                    callback.SafeInvoke(fallback0, fallback1, fallback2);
                }
            }
        }
        /// <summary>
        /// Four-argument form. UpdateScore uses it for (score result, attachment result, new rank,
        /// new attachment id). There the fallback and cancel ranks are -1, which is below the
        /// minimum rank for either rank base. They never reach the cache, because the callback only
        /// touches the cache on a Success score result.
        /// </summary>
        public class OpCallbackData4<Arg0, Arg1, Arg2, Arg3> : OpCallbackData
        {
            Arg0 p0;
            Arg1 p1;
            Arg2 p2;
            Arg3 p3;

            Arg0 fallback0, cancel0;
            Arg1 fallback1, cancel1;
            Arg2 fallback2, cancel2;
            Arg3 fallback3, cancel3;

            Action<Arg0, Arg1, Arg2, Arg3> callback;
            bool wasResultSet;

            public OpCallbackData4(Action<Arg0, Arg1, Arg2, Arg3> callback, Arg0 a0fallback, Arg1 a1fallback, Arg2 a2fallback, Arg3 a3fallback, Arg0 a0cancel, Arg1 a1cancel, Arg2 a2cancel, Arg3 a3cancel)
            {
                this.callback = callback;

                fallback0 = a0fallback;
                fallback1 = a1fallback;
                fallback2 = a2fallback;
                fallback3 = a3fallback;

                cancel0 = a0cancel;
                cancel1 = a1cancel;
                cancel2 = a2cancel;
                cancel3 = a3cancel;

                wasResultSet = false;
            }

            public void SetResult(Arg0 a0, Arg1 a1, Arg2 a2, Arg3 a3)
            {
                p0 = a0;
                p1 = a1;
                p2 = a2;
                p3 = a3;
                wasResultSet = true;
            }

            protected override void Reset_Internal()
            {
                wasResultSet = false;
            }

            protected override void Exec_Internal(ECallbackResult result)
            {
                if (wasResultSet)
                {
                    callback.SafeInvoke(p0, p1, p2, p3);
                }
                else if (result == ECallbackResult.Canceled)
                {
                    callback.SafeInvoke(cancel0, cancel1, cancel2, cancel3);
                }
                else
                {
                    callback.SafeInvoke(fallback0, fallback1, fallback2, fallback3);
                }
            }
        }

        /// <summary>
        /// A started request with a timeout and a link to the QueueOperation that tracked its wait.
        /// Run takes the request out of the queue and arms the timer. Complete, Cancel and Timeout
        /// all deliver through ExecuteOnce. Only Cancel and Timeout tell the manager directly; on
        /// normal completion the manager's callback wrappers call NotifyOfOperationFinished after
        /// the caller's callback has run.
        /// </summary>
        public abstract class Operation : UnhandledOperation
        {
            LeaderboardManager inst;

            QueueOperation queue;

            TimerWrapper timer;
            float timeout;

            protected abstract bool HasValidCallbackData();
            protected abstract void ExecuteCallback(OpCallbackData.ECallbackResult result);

            /// <summary>
            /// The timer is created here but started only when Run succeeds; expiry is what it is
            /// started with.
            /// </summary>
            internal Operation(LeaderboardManager lb, QueueOperation qOp, float expiry = DEFAULT_TIMEOUT, bool allowInvalidation = false) : base(allowInvalidation)
            {
                inst = lb;

                queue = qOp;
                timeout = expiry;

                timer = new TimerWrapper();
            }

            public QueueOperation GetQueueOp()
            {
                return queue;
            }

            /// <summary>
            /// True while the QueueOperation is still running, which means the request is still
            /// waiting for the manager.
            /// </summary>
            public bool IsInQueue()
            {
                return queue.IsRunningSafe();
            }

            /// <summary>
            /// A missing queue counts as canceled, which stops QueueOrRunOperation from starting
            /// such a request.
            /// </summary>
            public bool WasQueueCanceled()
            {
                return queue == null || queue.wasCanceled;
            }

            /// <summary>
            /// Cancels only the wait. QueueOperation.Cancel then runs the onCancel handler
            /// installed by QueueOrRunOperation, and that handler delivers the cancel values.
            /// </summary>
            public bool CancelInQueue()
            {
                return queue.Cancel();
            }

            /// <summary>
            /// Cancel already handles both a waiting request and a running one, so this simply
            /// forwards to it.
            /// </summary>
            public bool CancelQueueOrOperation()
            {
                return Cancel();
            }

            internal bool CompleteQueue(bool isSuccess)
            {
                return queue != null && queue.Complete(isSuccess);
            }

            /// <summary>
            /// Needs a manager, a queue and callback data. If the request is still waiting, its
            /// wait is completed here, which detaches the queue's clear handler before the request
            /// runs. A canceled wait blocks the start. The timer is armed only after base.Run
            /// accepts the start.
            /// </summary>
            public override bool Run()
            {
                if (inst != null && queue != null && HasValidCallbackData())
                {
                    if (queue.isRunning)
                    {
                        queue.Complete(true);
                    }
                    else if (queue.wasCanceled)
                    {
                        return false;
                    }

                    if (base.Run())
                    {
                        timer.StartAutoTimer(timeout, Timeout, true, GameUpdate.ETimerType.UnscaledTime);
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Closes the wait first if it is still running. When base.Complete accepts, the timer
            /// stops and the caller gets Success or Failure. When it refuses, Failure is still
            /// sent, but ExecuteOnce lets it through only if nothing was delivered yet. Because
            /// stored results win, a backend that called SetResult and then Complete(false) still
            /// delivers its stored values.
            /// </summary>
            public override bool Complete(bool isSuccess)
            {
                if (queue.IsRunningSafe())
                {
                    queue.Complete(isSuccess);
                }

                if (base.Complete(isSuccess))
                {
                    timer.SafeCancel();
                    ExecuteCallback(isSuccess ? OpCallbackData.ECallbackResult.Success : OpCallbackData.ECallbackResult.Failure);
                    return true;
                }

                ExecuteCallback(OpCallbackData.ECallbackResult.Failure);
                return false;
            }

            /// <summary>
            /// Covers both stages. A running request is canceled through Cancel_Internal and
            /// answered with Canceled. A request that is still waiting is not running, so
            /// Cancel_Internal fails. The queue cancel has already fired onCancel, and ExecuteOnce
            /// absorbs the extra Canceled here. Returns true if the running request was canceled;
            /// otherwise it returns whether the queue cancel succeeded.
            /// </summary>
            public override bool Cancel()
            {
                bool wasInQueue = queue.IsRunningSafe();

                bool queueSuccessfullyCanceled = wasInQueue && queue.Cancel();

                if (Cancel_Internal())
                {
                    ExecuteCallback(OpCallbackData.ECallbackResult.Canceled);
                    return true;
                }
                else if (wasInQueue)
                {
                    ExecuteCallback(OpCallbackData.ECallbackResult.Canceled);
                    return queueSuccessfullyCanceled;
                }

                return false;
            }

            /// <summary>
            /// Shared by Cancel and Timeout. After a successful base cancel it stops the timer and
            /// tells the manager. The manager asks the backend to stop if this is the current
            /// request, and releases the busy flag so waiting requests can start.
            /// </summary>
            bool Cancel_Internal()
            {
                if (base.Cancel())
                {
                    timer.SafeCancel();
                    inst.OnOperationCanceled_Internal(this);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Called by the timer. Delivers TimedOut, which gives the caller the fallback values
            /// unless the backend already stored a result. If the request had already finished,
            /// Cancel_Internal fails and nothing is delivered.
            /// </summary>
            void Timeout()
            {
                if (Cancel_Internal())
                {
                    ExecuteCallback(OpCallbackData.ECallbackResult.TimedOut);
                }
            }
        }

        /// <summary>
        /// Ties an Operation to a concrete callback-data type, so backends can reach SetResult
        /// through GetCallbackData.
        /// </summary>
        public class Operation<DataType> : Operation where DataType : OpCallbackData
        {
            DataType data;

            /// <summary>
            /// Reset re-arms the data, so a data object that already delivered can deliver again
            /// for this operation. With null data the operation can never Run, because
            /// HasValidCallbackData returns false.
            /// </summary>
            internal Operation(LeaderboardManager lb, QueueOperation qOp, DataType callback, float expiry = DEFAULT_TIMEOUT, bool allowInvalidation = false) : base(lb, qOp, expiry, allowInvalidation)
            {
                data = callback;
                if (data != null)
                {
                    data.Reset();
                }
            }

            public DataType GetCallbackData()
            {
                return data;
            }

            protected override bool HasValidCallbackData()
            {
                return data != null;
            }

            protected override void ExecuteCallback(OpCallbackData.ECallbackResult result)
            {
                data.ExecuteOnce(result);
            }
        }

        /// <summary>
        /// Entry count used by the FetchScoresByFilter overload that takes no count. It is passed
        /// as the rank count for Global and as the surrounding count for Self; Friends does not use
        /// it.
        /// </summary>
        public const int DEFAULT_FETCH_COUNT_FOR_FILTERS = 10;
        /// <summary>
        /// Default expiry for every Operation, given to its timer when the request starts running.
        /// </summary>
        public const float DEFAULT_TIMEOUT = 20.0F;

        /// <summary>
        /// Delegates waiting for the manager to stop being busy: parked requests' re-entry
        /// delegates, ClearCache retries and DoWhenAvailable callbacks. MarkAsNotBusy passes it to
        /// SafeInvokeAndNull. CancelAllQueuedOperations discards it without invoking it.
        /// </summary>
        Action onBecomeAvailable;
        /// <summary>
        /// Clear handlers of waiting QueueOperations. Each handler joins in QueueOperation.Run and
        /// leaves in Complete or Cancel. Invoking it cancels every request that is still waiting.
        /// </summary>
        Action onQueueCleared;

        /// <summary>
        /// True from the moment a request starts, or a privilege check begins, until
        /// NotifyOfOperationFinished or the privilege callback clears it. While it is true, new
        /// requests are parked.
        /// </summary>
        public bool isBusy { get; private set; }
        /// <summary>
        /// Result of the last leaderboard privilege check for the current user, and false for an
        /// invalid user. Requests that read it do so when they are called, before they are parked.
        /// </summary>
        public bool isAllowed { get; private set; }
        /// <summary>
        /// When true, the manager follows engagement of the main user. When false, only
        /// SetCurrentUser changes the user.
        /// </summary>
        bool autoHandleUsers;

        CrossPlatformUser currentUser;
        /// <summary>
        /// The current user's own entries, keyed by leaderboard.ToStringForSeason(season), so each
        /// season of a leaderboard has its own entry. It is cleared when the user changes and when
        /// ClearCache runs.
        /// </summary>
        Dictionary<string, CachedData> cache;

        /// <summary>
        /// The request that holds the busy flag. NotifyOfOperationFinished releases the flag only
        /// when it is given this exact object.
        /// </summary>
        private Operation currentOperation;

        /// <summary>
        /// Subscribes to user engagement, then applies the main user at once, so an instance
        /// created after the main user engaged still picks that user up.
        /// </summary>
        protected LeaderboardManager()
        {
            isBusy = false;
            autoHandleUsers = true;
            currentUser = null;
            cache = new Dictionary<string, CachedData>();

            CrossPlatformUser.onUserEngaged += OnUserEngaged;
            CrossPlatformUser.onUserDisengaged += OnUserDisengaged;

            OnUserEngaged(CrossPlatformUser.MainUser);
        }

        private static LeaderboardManager s_Instance = null;
        /// <summary>
        /// Creates the single manager on first use. It is the Steam backend if
        /// SteamManager.Initialized is true at that first call, otherwise the local backend. The
        /// choice is not revisited later.
        /// </summary>
        public static LeaderboardManager GetInstance()
        {
            if (s_Instance == null)
            {
                if (SteamManager.Initialized)
                {
                    s_Instance = new SteamLeaderboards();
                }
                else
                {
                    s_Instance = new LocalLeaderboards();
                }
            }

            return s_Instance;
        }

        public bool AutoHandlesUsers()
        {
            return autoHandleUsers;
        }
        /// <summary>
        /// Turning auto handling on switches to the main user at once. Turning it off keeps the
        /// current user until SetCurrentUser is called.
        /// </summary>
        public void SetUserAutoHandling(bool enable)
        {
            if (enable && !autoHandleUsers)
            {
                SetUser_Internal(CrossPlatformUser.MainUser);
            }
            autoHandleUsers = enable;
        }

        public CrossPlatformUser GetCurrentUser()
        {
            return currentUser;
        }

        /// <summary>
        /// Manual selection only works with auto handling off. With it on, this returns false and
        /// leaves the user unchanged.
        /// </summary>
        public bool SetCurrentUser(CrossPlatformUser user)
        {
            if (!autoHandleUsers)
            {
                SetUser_Internal(user);
                return true;
            }

            return false;
        }

        void OnUserEngaged(CrossPlatformUser user)
        {
            // Only the main user is followed; other users engaging are ignored.
            if (autoHandleUsers && user.IsMainUser())
            {
                SetUser_Internal(user);
            }
        }

        void OnUserDisengaged(CrossPlatformUser user)
        {
            // The current user leaving clears the user, which also cancels waiting requests and
            // schedules a reset that sets isAllowed to false.
            if (autoHandleUsers && user == currentUser)
            {
                SetUser_Internal(null);
            }
        }

        /// <summary>
        /// Treats the same object, or two valid users with the same UID, as no change, so the cache
        /// and the queue stay as they are. Otherwise waiting requests are canceled before the reset
        /// is scheduled. The order matters: CancelAllQueuedOperations discards onBecomeAvailable
        /// and would also discard a reset scheduled earlier. A request already running is not
        /// canceled here, so the reset waits until it finishes.
        /// </summary>
        void SetUser_Internal(CrossPlatformUser user)
        {
            if (user == currentUser)
            {
                return; // same object
            }

            if (user.IsValidSafe() && currentUser.IsValidSafe() && user.GetUID() == currentUser.GetUID())
            {
                return; // same uid
            }

            currentUser = user;
            CancelAllQueuedOperations();

            DoWhenAvailable(ResetUserData);
        }

        /// <summary>
        /// Clears the cache and refreshes isAllowed. For a valid user the manager stays busy until
        /// HasPrivilege answers, so requests made in the meantime are parked and start only after
        /// the answer arrives.
        /// </summary>
        void ResetUserData()
        {
            cache.Clear();

            if (currentUser.IsValidSafe())
            {
                MarkAsBusy();
                currentUser.HasPrivilege(EUserPrivilege.Leaderboards, (privilege, allowed) =>
                {
                    isAllowed = allowed;
                    MarkAsNotBusy();
                });
            }
            else
            {
                isAllowed = false;
            }
        }

        /// <summary>
        /// Cancels the request that currently holds the busy flag, or its wait if it is still
        /// parked.
        /// </summary>
        public void CancelCurrentOngoingLeaderboardOperation()
        {
            currentOperation.SafeCancelQueueOrOperation();
        }

        /// <summary>
        /// Clears the cache once the manager is not busy. The returned operation keeps running
        /// until then, and canceling it makes the pending clear answer onCleared(false). The
        /// handler refers to itself so it can subscribe again if the manager is busy once more when
        /// it runs, for example because a parked request started first.
        /// </summary>
        public UnhandledOperation ClearCache(Action<bool> onCleared)
        {
            UnhandledOperation op = new UnhandledOperation(false);
            op.Run();

            Action handler = null;
            handler = () =>
            {
                if (!op.IsRunningSafe())
                {
                    onCleared.SafeInvoke(false);
                }
                else
                {
                    if (isBusy)
                    {
                        onBecomeAvailable += handler;
                    }
                    else
                    {
                        cache.Clear();
                        op.Complete(true);
                        onCleared.SafeInvoke(true);
                    }
                }
            };

            handler();
            return op;
        }

        /// <summary>
        /// Refreshes the cached entry from the backend, then answers from the cache. If the refresh
        /// failed or was canceled but an older entry is still cached, the caller gets Success with
        /// that older entry. Only when no entry exists does the caller get the refresh result and
        /// null.
        /// </summary>
        public Operation CacheScore(ELeaderboardId leaderboard, int season, Action<EResult, CachedData> onResult)
        {
            return ForceRefreshCache(leaderboard, season, (result) =>
            {
                CachedData cachedData;
                if (GetCachedScore(leaderboard, season, out cachedData))
                {
                    onResult.SafeInvoke(EResult.Success, cachedData);
                }
                else
                {
                    onResult.SafeInvoke(result, null);
                }
            });
        }

        public bool GetCachedScore(ELeaderboardId leaderboard, int season, out CachedData score)
        {
            return cache.TryGetValue(leaderboard.ToStringForSeason(season), out score);
        }

        /// <summary>
        /// Answers from the cache only when the entry's rank is current and its score is valid. The
        /// immediate answer comes with a dummy operation, so callers always get something to hold
        /// or cancel. For example, after a submission that returned rank -1 the entry is marked
        /// stale, and this goes to the backend.
        /// </summary>
        public Operation GetOrRefreshCachedScore(ELeaderboardId leaderboard, int season, Action<EResult, CachedData> onResult)
        {
            CachedData c;
            if (GetCachedScore(leaderboard, season, out c) && c.isRankUpToDate && c.entry.HasValidScore())
            {
                onResult.SafeInvoke(EResult.Success, c);
                return NewDummyQueueOperation();
            }

            return CacheScore(leaderboard, season, onResult);
        }

        /// <summary>
        /// Submits for whoever is the current user at the time of the call.
        /// </summary>
        public UnhandledOperation.Wrapper<Operation> UpdateScore(ELeaderboardId leaderboard, int season, float value, byte[] attachment=null, Action<EResult, EResult> onResult = null)
        {
            return UpdateScore(currentUser, leaderboard, season, value, attachment, onResult);
        }

        /// <summary>
        /// The backend picks one of two paths. With CheckValuesBeforeSubmittingUpdate, the current
        /// score is fetched first and a submission happens only if ShouldUpdateValue prefers the
        /// new value. Otherwise the submission is queued directly. onResult gets (score result,
        /// attachment result). The returned wrapper is reassigned as the work moves on, so it
        /// points at the fetch first and at the submission later.
        /// </summary>
        public UnhandledOperation.Wrapper<Operation> UpdateScore(CrossPlatformUser user, ELeaderboardId leaderboard, int season, float value, byte[] attachment = null, Action<EResult, EResult> onResult = null)
        {
            if (!IsValidPushUser(user))
            {
                onResult.SafeInvoke(EResult.InvalidUser, EResult.InvalidUser);
                return new UnhandledOperation.Wrapper<Operation>(NewDummyQueueOperation());
            }

            LeaderboardData lbd = ELeaderboardsMap.GetData(leaderboard);
            if (lbd == null)
            {
                onResult.SafeInvoke(EResult.MiscFailure, EResult.MiscFailure);
                return new UnhandledOperation.Wrapper<Operation>(NewDummyQueueOperation());
            }

            if (CheckValuesBeforeSubmittingUpdate())
            {
                UnhandledOperation.Wrapper<Operation> op = new UnhandledOperation.Wrapper<Operation>();
                op.operation = FetchScore(user, leaderboard, season, (getResult, data) =>
                {
                    // A canceled fetch must not lead to a submission. This check is needed
                    // because, for the current user, FetchScore goes through CacheScore, which can
                    // still report Success from an older cache entry after its own refresh was
                    // canceled.
                    if (op.operation != null && (op.operation.WasQueueCanceled() || op.operation.wasCanceled))
                    {
                        onResult.SafeInvoke(EResult.Canceled, EResult.Canceled); // the op was canceled before the fetch completed
                        return;
                    }

                    if (getResult == EResult.Success || getResult == EResult.NoUpdateRequired)
                    {
                        // Submits when there is no valid existing score, or when the comparison
                        // favours the new value. Example on a Max board: existing 120 and new 150
                        // gives 120 < 150, so it submits. A new value of 100 does not, and the
                        // caller gets NoUpdateRequired for both results.
                        if (!data.HasValidScore() || ShouldUpdateValue(lbd, season, data.value, value))
                        {
                            Action raw;
                            Action c;
                            Action<EResult, EResult, int, object> a;

                            {
                                // Set when the run delegate fires before setOp.operation is
                                // assigned. That happens when QueueOrRunOperation starts the
                                // request at once and invokes run inside its own call. The
                                // submission is then made after the assignment, so the backend
                                // always gets a non-null operation.
                                bool needsToRunManually = false;

                                UnhandledOperation.Wrapper<Operation<OpCallbackData4<EResult, EResult, int, object>>> setOp = new UnhandledOperation.Wrapper<Operation<OpCallbackData4<EResult, EResult, int, object>>>();
                                raw = delegate ()
                                {
                                    // Passes the attachment id of the freshly fetched entry as the
                                    // current one.
                                    SetScoreForUser(user, leaderboard, season, value, data.attachmentId, attachment, setOp.operation);
                                };

                                c = delegate ()
                                {
                                    if (setOp.operation == null)
                                    {
                                        needsToRunManually = true;
                                    }
                                    else
                                    {
                                        raw();
                                    }
                                };

                                a = delegate (EResult scoreResult, EResult attachmentResult, int newRank, object newAttachmentId)
                                {
                                    if (scoreResult == EResult.Success)
                                    {
                                        // Only a successful score submission touches the cache,
                                        // and only when the submitting user is the current user.
                                        UpdateCachedDataIfCurrentUser(user, leaderboard, season, value, newRank, newAttachmentId, attachmentResult);
                                    }

                                    onResult.SafeInvoke(scoreResult, attachmentResult);
                                    // On a normal completion the caller is answered before the
                                    // busy flag is released, so requests parked behind this one
                                    // start only after onResult returns.
                                    NotifyOfOperationFinished(setOp.operation, scoreResult);
                                };

                                setOp.operation = QueueOrRunOperation(c, a, EResult.MiscFailure, EResult.MiscFailure, -1, (object)null, EResult.Canceled, EResult.Canceled, -1, (object)null);

                                // From here on, the wrapper returned to the caller follows the
                                // submission, so canceling it cancels the submission rather than
                                // the finished fetch.
                                op.operation = setOp.operation;

                                if (needsToRunManually)
                                {
                                    raw();
                                }
                            }
                        }
                        else
                        {
                            onResult.SafeInvoke(EResult.NoUpdateRequired, EResult.NoUpdateRequired); // no need to send an update, as the score is already the best
                        }
                    }
                    else
                    {
                        onResult.SafeInvoke(getResult, getResult); // couldn't even fetch the value, dont know if is the best or not, consider operation a failure
                    }
                });

                return op;
            }
            else
            {
                // Without a prior check the submission is queued directly, using the same
                // start-now-or-park pattern as the other requests.
                bool needsToRunManually = false;

                UnhandledOperation.Wrapper<Operation<OpCallbackData4<EResult, EResult, int, object>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData4<EResult, EResult, int, object>>>();
                Action raw = delegate ()
                {
                    // Looked up when the request runs, not when it was parked, so it sees a cache
                    // entry written by an earlier request. Other users, and a current user with no
                    // cached entry, get a null current attachment id.
                    if (currentUser == user && cache.TryGetValue(leaderboard.ToStringForSeason(season), out var data))
                    {
                        SetScoreForUser(user, leaderboard, season, value, data.entry.attachmentId, attachment, op.operation);
                    }
                    else
                    {
                        SetScoreForUser(user, leaderboard, season, value, null, attachment, op.operation);
                    }
                };

                Action c = delegate ()
                {
                    if (op.operation == null)
                    {
                        needsToRunManually = true;
                    }
                    else
                    {
                        raw();
                    }
                };

                Action<EResult, EResult, int, object> a = delegate (EResult scoreResult, EResult attachmentResult, int newRank, object newAttachmentId)
                {
                    if (scoreResult == EResult.Success)
                    {
                        UpdateCachedDataIfCurrentUser(user, leaderboard, season, value, newRank, newAttachmentId, attachmentResult);
                    }

                    onResult.SafeInvoke(scoreResult, attachmentResult);
                    NotifyOfOperationFinished(op.operation, scoreResult);
                };

                op.operation = QueueOrRunOperation(c, a, EResult.MiscFailure, EResult.MiscFailure, -1, (object)null, EResult.Canceled, EResult.Canceled, -1, (object)null);

                if (needsToRunManually)
                {
                    raw();
                }

                // Re-wrapped as the base Operation type to match the return type of the other
                // path.
                return new UnhandledOperation.Wrapper<Operation>(op.operation);
            }
        }

        public Operation FetchScoresByFilter(ELeaderboardId leaderboard, ELeaderboardFilter filter, int season, Action<EResult, List<LeaderboardEntry>> onResult)
        {
            return FetchScoresByFilter(DEFAULT_FETCH_COUNT_FOR_FILTERS, leaderboard, filter, season, onResult);
        }

        /// <summary>
        /// Checks permission and the current user when called. The backend call is parked, and the
        /// filter is only read when the request runs.
        /// </summary>
        public Operation FetchScoresByFilter(int count, ELeaderboardId leaderboard, ELeaderboardFilter filter, int season, Action<EResult, List<LeaderboardEntry>> onResult)
        {
            if (!isAllowed)
            {
                onResult.SafeInvoke(EResult.NotAllowed, null);
                return NewDummyQueueOperation();
            }

            if (!IsValidFetchUser(currentUser))
            {
                onResult.SafeInvoke(EResult.InvalidUser, null);
                return NewDummyQueueOperation();
            }

            bool needsToRunManually = false;

            UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>>>();
            Action raw = delegate ()
            {
                // Global reads count entries from the first rank, which is 0 or 1 depending on the
                // backend. Friends ignores count. Self, and any other filter value through the
                // shared default label, reads count entries around the current user. Example: with
                // 1-based ranks and the default count, Global asks for 10 entries starting at rank
                // 1.
                switch (filter)
                {
                    case ELeaderboardFilter.Global:
                        GetScoresForRanks(RanksStartAt0() ? 0 : 1, count, leaderboard, season, op.operation);
                        break;
                    case ELeaderboardFilter.Friends:
                        GetCurrentuserFriendsScores(leaderboard, season, op.operation);
                        break;
                    default:
                    case ELeaderboardFilter.Self:
                        GetCurrentUserSurroundingScores(count, leaderboard, season, op.operation);
                        break;
                }
            };

            Action c = delegate ()
            {
                if (op.operation == null)
                {
                    needsToRunManually = true;
                }
                else
                {
                    raw();
                }
            };

            Action<EResult, List<LeaderboardEntry>> a = delegate (EResult result, List<LeaderboardEntry> entries)
            {
                // onResult runs first, then the busy flag is released for the next parked request.
                onResult.SafeInvoke(result, entries);
                NotifyOfOperationFinished(op.operation, result);
            };

            // The fallbacks (MiscFailure, null) cover a failure or timeout with no stored result;
            // (Canceled, null) covers a cancel.
            op.operation = QueueOrRunOperation(c, a, EResult.MiscFailure, null, EResult.Canceled, null, null);

            if (needsToRunManually)
            {
                raw();
            }

            return op.operation;
        }

        public Operation FetchScore(ELeaderboardId leaderboard, int season, Action<EResult, LeaderboardEntry> onResult)
        {
            return FetchScore(currentUser, leaderboard, season, onResult);
        }

        /// <summary>
        /// The current user's own score goes through the cache path, which does its own permission
        /// check. Any other user needs isAllowed here and always goes to the backend, and the
        /// result is not cached.
        /// </summary>
        public Operation FetchScore(CrossPlatformUser user, ELeaderboardId leaderboard, int season, Action<EResult, LeaderboardEntry> onResult)
        {
            if (!IsValidFetchUser(user))
            {
                onResult.SafeInvoke(EResult.InvalidUser, null);
                return NewDummyQueueOperation();
            }

            // Matched by UID rather than by object, so a different object for the same account
            // still uses the cache.
            if (currentUser.IsValidSafe() && user.GetUID() == currentUser.GetUID())
            {
                return GetOrRefreshCachedScore(leaderboard, season, (getResult, data) =>
                {
                    onResult.SafeInvoke(getResult, data?.entry);
                });
            }
            else
            {
                if (!isAllowed)
                {
                    onResult.SafeInvoke(EResult.NotAllowed, null);
                    return NewDummyQueueOperation();
                }

                bool needsToRunManually = false;

                UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, LeaderboardEntry>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, LeaderboardEntry>>>();
                Action raw = delegate ()
                {
                    GetScoreForUser(user, leaderboard, season, op.operation);
                };

                Action c = delegate ()
                {
                    if (op.operation == null)
                    {
                        needsToRunManually = true;
                    }
                    else
                    {
                        raw();
                    }
                };

                Action<EResult, LeaderboardEntry> a = delegate (EResult result, LeaderboardEntry entry)
                {
                    onResult.SafeInvoke(result, entry);
                    NotifyOfOperationFinished(op.operation, result);
                };

                op.operation = QueueOrRunOperation(c, a, EResult.MiscFailure, null, EResult.Canceled, null, null);

                if (needsToRunManually)
                {
                    raw();
                }

                return op.operation;
            }
        }

        /// <summary>
        /// Rejects the whole batch up front when there is no permission, the list is null or empty,
        /// the backend has no batch support, or any single user fails IsValidFetchUser. The list
        /// object itself is captured, so changes made to it before the request runs are seen by the
        /// backend call.
        /// </summary>
        public Operation FetchScoresForUsers(List<CrossPlatformUser> users, ELeaderboardId leaderboard, int season, Action<EResult, List<LeaderboardEntry>> onResult)
        {
            if (!isAllowed)
            {
                onResult.SafeInvoke(EResult.NotAllowed, null);
                return NewDummyQueueOperation();
            }

            if (users == null || users.Count < 1)
            {
                onResult.SafeInvoke(EResult.InvalidUser, null);
                return NewDummyQueueOperation();
            }

            if (!SupportsFetchingBatchedUsersScores())
            {
                onResult.SafeInvoke(EResult.FeatureNotSupported, null);
                return NewDummyQueueOperation();
            }

            int invalidIdx = users.FindIndex((u) => !IsValidFetchUser(u));
            if (invalidIdx >= 0)
            {
                onResult.SafeInvoke(EResult.InvalidUser, null);
                return NewDummyQueueOperation();
            }

            bool needsToRunManually = false;

            UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>>>();
            Action raw = delegate ()
            {
                GetScoresForUsers(users, leaderboard, season, op.operation);
            };

            Action c = delegate ()
            {
                if (op.operation == null)
                {
                    needsToRunManually = true;
                }
                else
                {
                    raw();
                }
            };

            Action<EResult, List<LeaderboardEntry>> a = delegate (EResult result, List<LeaderboardEntry> entries)
            {
                onResult.SafeInvoke(result, entries);
                NotifyOfOperationFinished(op.operation, result);
            };

            op.operation = QueueOrRunOperation(c, a, EResult.MiscFailure, null, EResult.Canceled, null, null);

            if (needsToRunManually)
            {
                raw();
            }

            return op.operation;
        }

        public Operation FetchScoresForRanks(int startRank, int count, ELeaderboardId leaderboard, int season, Action<EResult, List<LeaderboardEntry>> onResult)
        {
            if (!isAllowed)
            {
                onResult.SafeInvoke(EResult.NotAllowed, null);
                return NewDummyQueueOperation();
            }

            // The start rank must be at least this backend's first rank and count must be
            // positive; otherwise InvalidUser is reported. Example: with 1-based ranks, startRank
            // 0 is rejected, while startRank 1 with count 5 is queued.
            if ((RanksStartAt0() ? startRank < 0 : startRank < 1) || count <= 0)
            {
                onResult.SafeInvoke(EResult.InvalidUser, null);
                return NewDummyQueueOperation();
            }

            bool needsToRunManually = false;

            UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>>>();
            Action raw = delegate ()
            {
                GetScoresForRanks(startRank, count, leaderboard, season, op.operation);
            };

            Action b = delegate ()
            {
                if (op.operation == null)
                {
                    needsToRunManually = true;
                }
                else
                {
                    raw();
                }
            };

            Action<EResult, List<LeaderboardEntry>> a = delegate (EResult result, List<LeaderboardEntry> entries)
            {
                onResult.SafeInvoke(result, entries);
                NotifyOfOperationFinished(op.operation, result);
            };

            op.operation = QueueOrRunOperation(b, a, EResult.MiscFailure, null, EResult.Canceled, null, null);

            if (needsToRunManually)
            {
                raw();
            }

            return op.operation;
        }

        /// <summary>
        /// Needs permission, backend support for attachments and an entry that carries an
        /// attachment id. onDownloadStarted is passed on unchanged to the backend's GetAttachment.
        /// </summary>
        public Operation DownloadAttachment(ELeaderboardId leaderboard, int season, LeaderboardEntry data, Action<EResult, object> onResult, Action<Downloader> onDownloadStarted)
        {
            if (!isAllowed)
            {
                onResult.SafeInvoke(EResult.NotAllowed, null);
                return NewDummyQueueOperation();
            }

            if (!SupportsAttachments())
            {
                onResult.SafeInvoke(EResult.FeatureNotSupported, null);
                return NewDummyQueueOperation();
            }

            if (data == null || !data.HasAttachmentId())
            {
                onResult.SafeInvoke(EResult.MiscFailure, null);
                return NewDummyQueueOperation();
            }

            bool needsToRunManually = false;

            UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, object>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, object>>>();
            System.Action raw = delegate ()
            {
                GetAttachment(leaderboard, season, data, op.operation, onDownloadStarted);
            };

            System.Action b = delegate ()
            {
                if (op.operation == null)
                {
                    needsToRunManually = true;
                }
                else
                {
                    raw();
                }
            };

            System.Action<EResult, object> a = delegate (EResult result, object attachment)
            {
                onResult.SafeInvoke(result, attachment);
                NotifyOfOperationFinished(op.operation, result);
                return;
            };

            op.operation = QueueOrRunOperation(b, a, EResult.MiscFailure, null, EResult.Canceled, null, null);

            if (needsToRunManually)
            {
                raw();
            }

            return op.operation;
        }

        void MarkAsBusy()
        {
            isBusy = true;
        }

        /// <summary>
        /// The flag is cleared before the waiters are released, so the first waiter that re-enters
        /// QueueOrRunOperation finds the manager free and starts. Waiters after it find the manager
        /// busy again and subscribe once more.
        /// </summary>
        void MarkAsNotBusy()
        {
            isBusy = false;

            LightfallUtilities.SafeInvokeAndNull(ref onBecomeAvailable);
        }

        /// <summary>
        /// Backend hooks. With CheckValuesBeforeSubmittingUpdate true, UpdateScore fetches and
        /// compares before submitting. RanksStartAt0 sets MinRank and the lowest valid start rank.
        /// The Get and Set methods get the Operation to report through. CancelOngoingOperation is
        /// only called for the request that holds the busy flag.
        /// </summary>
        public abstract bool CheckValuesBeforeSubmittingUpdate();
        public abstract bool SupportsAttachments();
        public abstract bool SupportsFetchingBatchedUsersScores();
        public abstract bool RanksStartAt0();
        protected abstract void SetScoreForUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, float value, object currentAttachmentId, byte[] attachment, Operation<OpCallbackData4<EResult, EResult, int, object>> onResult);
        protected abstract void GetScoreForUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, LeaderboardEntry>> onResult);
        protected abstract void GetCurrentuserFriendsScores(ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult);
        protected abstract void GetCurrentUserSurroundingScores(int count, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult);
        protected abstract void GetScoresForRanks(int startRank, int count, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult);
        protected abstract void GetScoresForUsers(List<CrossPlatformUser> users, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult);
        protected abstract void GetAttachment(ELeaderboardId leaderboard, int season, LeaderboardEntry entry, Operation<OpCallbackData2<EResult, object>> onResult, Action<Downloader> onDownloadStarted);
        protected abstract void CancelOngoingOperation();

        /// <summary>
        /// Either starts a request now or parks it until the manager is free. When busy on the
        /// first call, it builds the operation around a new QueueOperation, gives that entry the
        /// re-entry delegate and its cancel and clear handlers, starts the entry and subscribes the
        /// delegate to onBecomeAvailable. When the manager frees up, the delegate calls back in
        /// with the same op. When not busy, it closes the wait and, unless the request was
        /// canceled, makes it currentOperation, marks the manager busy and invokes run.
        /// </summary>
        Operation<OpCallbackData2<T0, T1>> QueueOrRunOperation<T0, T1>(Action run, Action<T0, T1> callback, T0 fallback0, T1 fallback1, T0 onCancelArg0, T1 onCancelArg1, Operation<OpCallbackData2<T0, T1>> op = null)
        {
            if (isBusy)
            {
                // Queue the operation
                Action queueRunCB;
                // op is null only on the caller's first call. Re-entries from onBecomeAvailable
                // pass the existing op, so callback data and cancel state carry over.
                if (op == null)
                {
                    // Created with empty handlers because the handlers need op, and op needs this
                    // queue entry. SetCallbacks fills them in before Run.
                    QueueOperation initialQueueOp = new QueueOperation(new QueuedOperationData(this, null, null, null));

                    {
                        OpCallbackData2<T0, T1> opData = new OpCallbackData2<T0, T1>(callback, fallback0, fallback1, onCancelArg0, onCancelArg1);
                        op = new Operation<OpCallbackData2<T0, T1>>(this, initialQueueOp, opData);

                        queueRunCB = delegate ()
                        {
                            QueueOrRunOperation(run, callback, fallback0, fallback1, onCancelArg0, onCancelArg1, op);
                        };

                        initialQueueOp.SetCallbacks(queueRunCB,
                        onCancel: delegate ()
                        {
                            // Storing the cancel values first means every delivery path below,
                            // even one labelled Failure, hands the caller (onCancelArg0,
                            // onCancelArg1).
                            op.GetCallbackData().SetResult(onCancelArg0, onCancelArg1);
                            op.SafeCancelQueueOrOperation(); // cancel the operation only if its running - will auto-trigger the data callback
                            op.GetCallbackData().ExecuteOnce(OpCallbackData.ECallbackResult.Canceled); // ensures that the data callback is canceled even if the operation had already been completed (happens if the queue is completed before onBecomeAvailable is called)
                        },
                        onQueueCleared: delegate ()
                        {
                            // Reached from CancelAllQueuedOperations. It cancels only the wait,
                            // which then runs the onCancel handler above.
                            if (op.IsInQueueSafe())
                            {
                                op.CancelInQueue();
                            }
                        });
                        // Starting the queue entry subscribes its clear handler, so
                        // CancelAllQueuedOperations can reach this request.
                        initialQueueOp.Run();
                    }
                }
                else
                {
                    // Parked again because another waiter started first. The new delegate carries
                    // the same op.
                    queueRunCB = delegate ()
                    {
                        QueueOrRunOperation(run, callback, fallback0, fallback1, onCancelArg0, onCancelArg1, op);
                    };
                }

                // On the first parking this is the same delegate instance SetCallbacks recorded,
                // so QueueOperation.Cancel can unsubscribe it.
                Action queueMarkAsNotBusyCB = queueRunCB;
                onBecomeAvailable += queueMarkAsNotBusyCB;

                // Returned before any backend work, so the caller holds an operation that is still
                // waiting.
                return op;
            }
            else
            {
                if (op == null)
                {
                    // A request that never waits still gets a queue entry, already completed, so
                    // Operation.Run and WasQueueCanceled act the same on both paths.
                    op = OperationWithCompletedQueue(callback, fallback0, fallback1, onCancelArg0, onCancelArg1);
                }
                else
                {
                    // Leaving the wait detaches the queue's clear handler, so
                    // CancelAllQueuedOperations no longer applies to this request.
                    op.CompleteQueue(true);
                }

                // A request canceled while waiting, or whose wait was canceled, is not started;
                // its caller was already answered through onCancel.
                if (!op.wasCanceled && !op.WasQueueCanceled() && op.Run())
                {
                    // currentOperation and the busy flag are set before run because run may reach
                    // the backend. The backend's answer must find this request as currentOperation
                    // to release the flag.
                    currentOperation = op;

                    MarkAsBusy();
                    run.SafeInvoke();
                }

                return op;
            }
        }

        /// <summary>
        /// Three-argument twin of the two-argument QueueOrRunOperation, with the same parking,
        /// cancel and start logic and three-valued fallbacks and cancel values.
        /// </summary>
        Operation<OpCallbackData3<T0, T1, T2>> QueueOrRunOperation<T0, T1, T2>(Action run, Action<T0, T1, T2> callback, T0 fallback0, T1 fallback1, T2 fallback2, T0 onCancelArg0, T1 onCancelArg1, T2 onCancelArg2, Operation<OpCallbackData3<T0, T1, T2>> op = null)
        {
            if (isBusy)
            {
                // Queue the operation
                Action queueRunCB;
                if (op == null)
                {
                    QueueOperation initialQueueOp = new QueueOperation(new QueuedOperationData(this, null, null, null));

                    {
                        OpCallbackData3<T0, T1, T2> opData = new OpCallbackData3<T0, T1, T2>(callback, fallback0, fallback1, fallback2, onCancelArg0, onCancelArg1, onCancelArg2);
                        op = new Operation<OpCallbackData3<T0, T1, T2>>(this, initialQueueOp, opData);

                        queueRunCB = delegate ()
                        {
                            QueueOrRunOperation(run, callback, fallback0, fallback1, fallback2, onCancelArg0, onCancelArg1, onCancelArg2, op);
                        };

                        initialQueueOp.SetCallbacks(queueRunCB,
                        onCancel: delegate ()
                        {
                            op.GetCallbackData().SetResult(onCancelArg0, onCancelArg1, onCancelArg2);
                            op.SafeCancelQueueOrOperation(); // cancel the operation only if its running - will auto-trigger the data callback
                            op.GetCallbackData().ExecuteOnce(OpCallbackData.ECallbackResult.Canceled); // ensures that the data callback is canceled even if the operation had already been completed (happens if the queue is completed before onBecomeAvailable is called)
                        },
                        onQueueCleared: delegate ()
                        {
                            if (op.IsInQueueSafe())
                            {
                                op.CancelInQueue();
                            }
                        });
                        initialQueueOp.Run();
                    }
                }
                else
                {
                    queueRunCB = delegate ()
                    {
                        QueueOrRunOperation(run, callback, fallback0, fallback1, fallback2, onCancelArg0, onCancelArg1, onCancelArg2, op);
                    };
                }

                Action queueMarkAsNotBusyCB = queueRunCB;
                onBecomeAvailable += queueMarkAsNotBusyCB;

                return op;
            }
            else
            {
                if (op == null)
                {
                    op = OperationWithCompletedQueue(callback, fallback0, fallback1, fallback2, onCancelArg0, onCancelArg1, onCancelArg2);
                }
                else
                {
                    op.CompleteQueue(true);
                }

                if (!op.wasCanceled && !op.WasQueueCanceled() && op.Run())
                {
                    currentOperation = op;

                    MarkAsBusy();
                    run.SafeInvoke();
                }

                return op;
            }
        }

        /// <summary>
        /// Four-argument twin, used by UpdateScore for submissions. Its parking, cancel and start
        /// steps match the two-argument form.
        /// </summary>
        Operation<OpCallbackData4<T0, T1, T2, T3>> QueueOrRunOperation<T0, T1, T2, T3>(Action run, Action<T0, T1, T2, T3> callback, T0 fallback0, T1 fallback1, T2 fallback2, T3 fallback3, T0 onCancelArg0, T1 onCancelArg1, T2 onCancelArg2, T3 onCancelArg3, Operation<OpCallbackData4<T0, T1, T2, T3>> op = null)
        {
            if (isBusy)
            {
                // Queue the operation
                Action queueRunCB;
                if (op == null)
                {
                    QueueOperation initialQueueOp = new QueueOperation(new QueuedOperationData(this, null, null, null));

                    {
                        OpCallbackData4<T0, T1, T2, T3> opData = new OpCallbackData4<T0, T1, T2, T3>(callback, fallback0, fallback1, fallback2, fallback3, onCancelArg0, onCancelArg1, onCancelArg2, onCancelArg3);
                        op = new Operation<OpCallbackData4<T0, T1, T2, T3>>(this, initialQueueOp, opData);

                        queueRunCB = delegate ()
                        {
                            QueueOrRunOperation(run, callback, fallback0, fallback1, fallback2, fallback3, onCancelArg0, onCancelArg1, onCancelArg2, onCancelArg3, op);
                        };

                        initialQueueOp.SetCallbacks(queueRunCB,
                        onCancel: delegate ()
                        {
                            op.GetCallbackData().SetResult(onCancelArg0, onCancelArg1, onCancelArg2, onCancelArg3);
                            op.SafeCancelQueueOrOperation(); // cancel the operation only if its running - will auto-trigger the data callback
                            op.GetCallbackData().ExecuteOnce(OpCallbackData.ECallbackResult.Canceled); // ensures that the data callback is canceled even if the operation had already been completed (happens if the queue is completed before onBecomeAvailable is called)
                        },
                        onQueueCleared: delegate ()
                        {
                            if (op.IsInQueueSafe())
                            {
                                op.CancelInQueue();
                            }
                        });
                        initialQueueOp.Run();
                    }
                }
                else
                {
                    queueRunCB = delegate ()
                    {
                        QueueOrRunOperation(run, callback, fallback0, fallback1, fallback2, fallback3, onCancelArg0, onCancelArg1, onCancelArg2, onCancelArg3, op);
                    };
                }

                Action queueMarkAsNotBusyCB = queueRunCB;
                onBecomeAvailable += queueMarkAsNotBusyCB;

                return op;
            }
            else
            {
                if (op == null)
                {
                    op = OperationWithCompletedQueue(callback, fallback0, fallback1, fallback2, fallback3, onCancelArg0, onCancelArg1, onCancelArg2, onCancelArg3);
                }
                else
                {
                    op.CompleteQueue(true);
                }

                if (!op.wasCanceled && !op.WasQueueCanceled() && op.Run())
                {
                    currentOperation = op;

                    MarkAsBusy();
                    run.SafeInvoke();
                }

                return op;
            }
        }

        /// <summary>
        /// Checks identity. After a cancel or timeout has already released the flag and a newer
        /// request has started, the older request's late callback arrives here again and must leave
        /// the newer one alone.
        /// </summary>
        void NotifyOfOperationFinished(Operation operation, EResult result)
        {
            if (operation == currentOperation)
            {
                currentOperation = null;
                if (isBusy)
                {
                    MarkAsNotBusy();
                }
            }
        }

        /// <summary>
        /// Asks the backend to stop only when the canceled request is the one running; a request
        /// canceled before it started has nothing to stop. In both cases NotifyOfOperationFinished
        /// releases the flag if this was the current request.
        /// </summary>
        internal void OnOperationCanceled_Internal(Operation op)
        {
            if (op != null)
            {
                if (op == currentOperation)
                {
                    CancelOngoingOperation();
                }

                NotifyOfOperationFinished(op, EResult.MiscFailure);
            }
        }

        /// <summary>
        /// Keeps the cache in line with a successful submission by the current user, matched by
        /// UID. The attachment id is kept only when the attachment step succeeded or was not
        /// needed; otherwise it is cleared. A rank below MinRank marks the rank stale instead of
        /// storing it. Example: a 1-based backend returning rank 0 keeps the old rank and sets
        /// isRankUpToDate false, so GetOrRefreshCachedScore fetches again.
        /// </summary>
        void UpdateCachedDataIfCurrentUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, float value, int rank, object attachmentId, EResult attachmentResult)
        {
            if (currentUser.IsValidSafe() && user.GetUID() == currentUser.GetUID())
            {
                if (GetCachedScore(leaderboard, season, out var c))
                {
                    c.entry.value = value;
                    if (attachmentResult == EResult.Success || attachmentResult == EResult.NoUpdateRequired)
                    {
                        c.entry.attachmentId = attachmentId;
                    }
                    else
                    {
                        c.entry.attachmentId = null;
                    }

                    if (rank >= MinRank())
                    {
                        c.entry.rank = rank;
                        c.isRankUpToDate = true;
                    }
                    else
                    {
                        c.isRankUpToDate = false;
                    }
                }
                else
                {
                    // For a new entry, only a non-zero ulong id from a successful or unneeded
                    // attachment step is stored; anything else becomes null.
                    ulong? valAttachment = null;
                    if (attachmentId != null && (attachmentResult == EResult.Success || attachmentResult == EResult.NoUpdateRequired) && attachmentId is ulong id && id != 0)
                    {
                        valAttachment = id;
                    }

                    // Add cannot meet an existing key here, because this branch only runs when
                    // GetCachedScore found none.
                    cache.Add(leaderboard.ToStringForSeason(season), new CachedData { entry = new LeaderboardEntry(rank, user, value, valAttachment), isRankUpToDate = rank >= (RanksStartAt0() ? 0 : 1) });
                }
            }
        }

        /// <summary>
        /// Decides by board type whether newValue improves on oldValue. Cumulative always submits.
        /// Min submits only a strictly lower value and Max only a strictly higher one. An equal
        /// value, an unknown type or missing data never submits. Example on a Min board: old 42.5
        /// and new 40.0 gives 42.5 &gt; 40.0, so it submits.
        /// </summary>
        bool ShouldUpdateValue(LeaderboardData lbd, int season, float oldValue, float newValue)
        {
            if (lbd == null)
            {
                return false;
            }

            switch (lbd.LeaderboardType())
            {
                default:
                    return false;

                case ELeaderboardType.Cumulative:
                    return true;

                case ELeaderboardType.Min:
                    return oldValue > newValue;

                case ELeaderboardType.Max:
                    return oldValue < newValue;
            }
        }

        /// <summary>
        /// Always asks the backend for the current user's entry and skips the cache. On Success or
        /// NoUpdateRequired the entry replaces the cached one and is marked rank-current. On
        /// failure or cancel the cache is left as it was.
        /// </summary>
        Operation ForceRefreshCache(ELeaderboardId leaderboard, int season, Action<EResult> onResult)
        {
            if (!isAllowed)
            {
                onResult.SafeInvoke(EResult.NotAllowed);
                return NewDummyQueueOperation();
            }

            if (!IsValidFetchUser(currentUser))
            {
                onResult.SafeInvoke(EResult.InvalidUser);
                return NewDummyQueueOperation();
            }

            bool needsToRunManually = false;

            UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, LeaderboardEntry>>> op = new UnhandledOperation.Wrapper<Operation<OpCallbackData2<EResult, LeaderboardEntry>>>();
            Action raw = delegate ()
            {
                // currentUser is read when the request runs, not when it was parked.
                GetScoreForUser(currentUser, leaderboard, season, op.operation);
            };

            Action c = delegate ()
            {
                if (op.operation == null)
                {
                    needsToRunManually = true;
                }
                else
                {
                    raw();
                }
            };

            Action<EResult, LeaderboardEntry> a = delegate (EResult result, LeaderboardEntry entry)
            {
                if (result == EResult.Success || result == EResult.NoUpdateRequired)
                {
                    CachedData cachedData = new CachedData { entry = entry, isRankUpToDate = true };
                    cache[leaderboard.ToStringForSeason(season)] = cachedData;

                    onResult.SafeInvoke(result);
                }
                else
                {
                    onResult.SafeInvoke(result);
                }

                NotifyOfOperationFinished(op.operation, result);
            };

            op.operation = QueueOrRunOperation(c, a, EResult.MiscFailure, null, EResult.Canceled, null, null);

            if (needsToRunManually)
            {
                raw();
            }

            return op.operation;
        }

        /// <summary>
        /// Static, so it reads the singleton's backend, creating it on first use, rather than the
        /// backend of the calling instance. Gives 0 or 1.
        /// </summary>
        public static int MinRank()
        {
            return GetInstance().RanksStartAt0() ? 0 : 1;
        }

        /// <summary>
        /// Runs the callback now when idle, otherwise on the next release of the busy flag.
        /// Callbacks parked this way are discarded by CancelAllQueuedOperations.
        /// </summary>
        public void DoWhenAvailable(Action callback)
        {
            if (isBusy)
            {
                onBecomeAvailable += callback;
            }
            else
            {
                callback.SafeInvoke();
            }
        }

        /// <summary>
        /// Discards every parked delegate first, so no waiting request can start. Then it fires the
        /// clear handlers, and each one cancels its request's wait and answers that caller with the
        /// cancel values. The running request is not touched.
        /// </summary>
        public void CancelAllQueuedOperations()
        {
            onBecomeAvailable = null;
            LightfallUtilities.SafeInvokeAndNull(ref onQueueCleared);
        }

        /// <summary>
        /// Placeholder returned when a request was answered on the spot. Its queue entry is already
        /// completed and its callback data does nothing, so completing or canceling it never calls
        /// the caller again. It is never run.
        /// </summary>
        private Operation NewDummyQueueOperation()
        {
            QueueOperation queueOp = new QueueOperation(new QueuedOperationData());
            queueOp.Run();
            queueOp.Complete(true);

            DummyOpCallbackData opCallbackData = new DummyOpCallbackData();

            Operation op = new Operation<DummyOpCallbackData>(this, queueOp, opCallbackData);

            return op;
        }

        /// <summary>
        /// Builds a request that skips waiting: its queue entry is run and completed at once, so
        /// Operation.Run finds the wait already over.
        /// </summary>
        private Operation<OpCallbackData2<T0, T1>> OperationWithCompletedQueue<T0, T1>(Action<T0, T1> callback, T0 fallback0, T1 fallback1, T0 cancel0, T1 cancel1)
        {
            QueueOperation queueOp = new QueueOperation(new QueuedOperationData());
            queueOp.Run();
            queueOp.Complete(true);

            OpCallbackData2<T0, T1> opCallbackData = new OpCallbackData2<T0, T1>(callback, fallback0, fallback1, cancel0, cancel1);

            Operation<OpCallbackData2<T0, T1>> op = new Operation<OpCallbackData2<T0, T1>>(this, queueOp, opCallbackData);

            return op;
        }

        private Operation<OpCallbackData3<T0, T1, T2>> OperationWithCompletedQueue<T0, T1, T2>(Action<T0, T1, T2> callback, T0 fallback0, T1 fallback1, T2 fallback2, T0 cancel0, T1 cancel1, T2 cancel2)
        {
            QueueOperation queueOp = new QueueOperation(new QueuedOperationData());
            queueOp.Run();
            queueOp.Complete(true);

            OpCallbackData3<T0, T1, T2> opCallbackData = new OpCallbackData3<T0, T1, T2>(callback, fallback0, fallback1, fallback2, cancel0, cancel1, cancel2);

            Operation<OpCallbackData3<T0, T1, T2>> op = new Operation<OpCallbackData3<T0, T1, T2>>(this, queueOp, opCallbackData);

            return op;
        }

        private Operation<OpCallbackData4<T0, T1, T2, T3>> OperationWithCompletedQueue<T0, T1, T2, T3>(Action<T0, T1, T2, T3> callback, T0 fallback0, T1 fallback1, T2 fallback2, T3 fallback3, T0 cancel0, T1 cancel1, T2 cancel2, T3 cancel3)
        {
            QueueOperation queueOp = new QueueOperation(new QueuedOperationData());
            queueOp.Run();
            queueOp.Complete(true);

            OpCallbackData4<T0, T1, T2, T3> opCallbackData = new OpCallbackData4<T0, T1, T2, T3>(callback, fallback0, fallback1, fallback2, fallback3, cancel0, cancel1, cancel2, cancel3);

            Operation<OpCallbackData4<T0, T1, T2, T3>> op = new Operation<OpCallbackData4<T0, T1, T2, T3>>(this, queueOp, opCallbackData);

            return op;
        }

        /// <summary>
        /// Maps downloader outcomes to leaderboard ones. NoUpdateRequired counts as Success, and
        /// any value without its own case becomes MiscFailure.
        /// </summary>
        public EResult DownloadResultToLeaderboardResult(Downloader.EResult result)
        {
            switch (result)
            {
                default:
                    return EResult.MiscFailure;

                case Downloader.EResult.Success:
                    return EResult.Success;

                case Downloader.EResult.NoUpdateRequired:
                    return EResult.Success;

                case Downloader.EResult.InvalidUser:
                    return EResult.InvalidUser;

                case Downloader.EResult.MiscFailure:
                    return EResult.MiscFailure;

                case Downloader.EResult.NoConnection:
                    return EResult.NoConnection;

                case Downloader.EResult.NotAllowed:
                    return EResult.NotAllowed;

                case Downloader.EResult.ServiceUnavailable:
                    return EResult.ServiceUnavailable;
            }
        }

        /// <summary>
        /// Backends may override this. By default it accepts any user that IsValidSafe accepts. It
        /// is checked for the current user in fetches and for every user in a batch.
        /// </summary>
        protected virtual bool IsValidFetchUser(CrossPlatformUser user)
        {
            return user.IsValidSafe();
        }

        /// <summary>
        /// Checked for the target user of UpdateScore before anything else is done.
        /// </summary>
        protected virtual bool IsValidPushUser(CrossPlatformUser user)
        {
            return user.IsValidSafe();
        }
    }
}
