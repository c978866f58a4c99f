// Stand-in for Steamworks.NET (Steam client API): start-up, shutdown and the callback pump of an
// in-memory Steam client. It is off unless SteamAPI.StandInEnabled is set (the start sets it for
// --steam; a test sets it itself), so by default Init fails and the game keeps to its local paths.
//
// Stand-in-only API (not in the real library), for the start and for tests:
//   SteamAPI.StandInEnabled                      switch; SteamAPI.Init() returns it (default false)
//   SteamAPI.ResetStandIn()                      back to a fresh, switched-off client: all in-memory state
//                                                (user, stats, boards, items, queued results, listeners) cleared
//   SteamUser.StandInSteamID                     the signed-in user (default an individual account, number 1)
//   SteamFriends.StandInPersonaName              its persona name (default "Player"; a change while running
//                                                posts PersonaStateChange_t)
//   SteamFriends.AddStandInUser(id, name)        another Steam user with a persona name
//   SteamApps.StandInLanguage                    the client language (default "english")
//   SteamRemoteStorage.StandInCloudEnabledForAccount / StandInCloudEnabledForApp   (default true)
//   SteamUserStats.AddStandInScore(board, id, score, details)   another user's score on a board
//   SteamUGC.AddStandInItem(folder, subscribed, installed)      a published workshop item with that content
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamAPI
    {
        /// <summary>Stand-in only: whether the Steam client is there to start. Init returns this.</summary>
        public static bool StandInEnabled { get; set; }

        public static bool Init()
        {
            StandInState.Running = StandInEnabled;
            return StandInState.Running;
        }

        /// <summary>Stops the client; results not yet delivered are dropped. Stored data stays.</summary>
        public static void Shutdown()
        {
            StandInState.Running = false;
            StandInState.ClearQueue();
        }

        /// <summary>
        /// Delivers, in posting order, the results queued before this call. Results posted by the
        /// handlers themselves wait for the next call.
        /// </summary>
        public static void RunCallbacks()
        {
            if (!StandInState.Running)
            {
                return;
            }
            StandInState.DeliverQueued();
        }

        /// <summary>Stand-in only: a fresh client, switched off, with all in-memory state cleared.</summary>
        public static void ResetStandIn()
        {
            StandInEnabled = false;
            StandInState.Reset();
        }
    }

    /// <summary>Shared state of the stand-in client: running flag, call handles and the result queue.</summary>
    internal static class StandInState
    {
        public const uint AppId = 1000u;

        /// <summary>Clear actions of the stand-in's parts, added once by each part when first used.</summary>
        public static readonly List<Action> ResetActions = new List<Action>();

        public static bool Running;

        private static readonly Queue<Action> s_Queue = new Queue<Action>();
        private static ulong s_NextCall = 1;

        public static ulong GameId
        {
            get { return AppId; }
        }

        public static SteamAPICall_t NewCall()
        {
            return new SteamAPICall_t(s_NextCall++);
        }

        /// <summary>A new call whose CallResult&lt;T&gt; listeners get data on the next RunCallbacks.</summary>
        public static SteamAPICall_t AnswerNewCall<T>(T data)
        {
            SteamAPICall_t call = NewCall();
            PostCallResult(call, data);
            return call;
        }

        /// <summary>Queues a result for Callback&lt;T&gt; listeners; beforeDelivery runs just before them.</summary>
        public static void PostCallback<T>(T data, Action beforeDelivery = null)
        {
            s_Queue.Enqueue(() =>
            {
                beforeDelivery?.Invoke();
                Callback<T>.Dispatch(data);
            });
        }

        /// <summary>Queues the result of an API call for the CallResult&lt;T&gt; set on it.</summary>
        public static void PostCallResult<T>(SteamAPICall_t call, T data, Action beforeDelivery = null, Action afterDelivery = null)
        {
            s_Queue.Enqueue(() =>
            {
                beforeDelivery?.Invoke();
                try
                {
                    CallResult<T>.Dispatch(call, data, false);
                }
                finally
                {
                    afterDelivery?.Invoke();
                }
            });
        }

        public static void DeliverQueued()
        {
            int count = s_Queue.Count;
            for (int i = 0; i < count && s_Queue.Count > 0 && Running; ++i)
            {
                Action deliver = s_Queue.Dequeue();
                deliver();
            }
        }

        public static void ClearQueue()
        {
            s_Queue.Clear();
        }

        public static void Reset()
        {
            Running = false;
            s_Queue.Clear();
            s_NextCall = 1;
            Action[] actions = ResetActions.ToArray();
            for (int i = 0; i < actions.Length; ++i)
            {
                actions[i]();
            }
        }
    }
}
