/*
 * Implements the leaderboard manager's operations without any backend. Each score query and each
 * submission completes at once with FeatureNotSupported and no data, and cancelling has nothing to
 * stop. The capability answers report that values are not checked before submitting, that ranks do
 * not start at 0, that batched user-score fetches are unsupported, and that attachments are
 * supported, while GetAttachment itself also answers FeatureNotSupported.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelmeTra
{
    public class LocalLeaderboards : LeaderboardManager
    {
        #region OVERRIDES
            /// <summary>
            /// Being internal, the constructor can only be called from within this assembly.
            /// </summary>
            internal LocalLeaderboards()
            {
        }
        public override bool CheckValuesBeforeSubmittingUpdate()
        {
            return false;
        }

        public override bool RanksStartAt0()
        {
            return false;
        }

        public override bool SupportsAttachments()
        {
            return true;
        }

        public override bool SupportsFetchingBatchedUsersScores()
        {
            return false;
        }

        protected override void GetAttachment(ELeaderboardId leaderboard, int season, LeaderboardEntry entry, Operation<OpCallbackData2<EResult, object>> onResult, System.Action<Downloader> onDownloadStarted)
        {
            // The result is written into the operation's callback data before Complete is called,
            // so whatever runs on completion can already read FeatureNotSupported and the null
            // payload.
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, null);
            onResult.Complete(false);
        }

        protected override void GetCurrentuserFriendsScores(ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
        {
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, null);
            onResult.Complete(false);
        }

        protected override void GetCurrentUserSurroundingScores(int count, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
        {
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, null);
            onResult.Complete(false);
        }

        protected override void GetScoreForUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, LeaderboardEntry>> onResult)
        {
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, null);
            onResult.Complete(false);
        }

        protected override void GetScoresForRanks(int startRank, int count, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
        {
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, null);
            onResult.Complete(false);
        }

        protected override void GetScoresForUsers(List<CrossPlatformUser> users, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
        {
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, null);
            onResult.Complete(false);
        }

        protected override void SetScoreForUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, float value, object currentAttachmentId, byte[] attachment, Operation<OpCallbackData4<EResult, EResult, int, object>> onResult)
        {
            // Both result slots carry FeatureNotSupported, the int value is -1 and the object slot
            // is null, and the operation is completed immediately like the read requests.
            onResult.GetCallbackData().SetResult(EResult.FeatureNotSupported, EResult.FeatureNotSupported, -1, null);
            onResult.Complete(false);
        }

        /// <summary>
        /// Every operation finishes synchronously, so no operation can still be running when
        /// cancellation is requested.
        /// </summary>
        protected override void CancelOngoingOperation()
        {
        }
        #endregion OVERRIDES
    }
}
