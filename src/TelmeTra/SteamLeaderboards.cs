/*
 * Implements leaderboard reads and writes against Steam. Each request first resolves the
 * leaderboard by its season name through FindLeaderboard, then downloads or uploads entries
 * through SteamUserStats, and results arrive in Steamworks CallResult callbacks. A score upload
 * first stores the replay bytes as a Workshop item, then packs that item's 64-bit id into two int
 * details on the leaderboard entry. Downloads unpack those details back into an id, and
 * GetAttachment installs the item and reads the replay file. A static counter issues call ids, and
 * every callback compares its captured id with currentCallId, so a newer request or
 * CancelOngoingOperation makes older callbacks cancel instead of completing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Steamworks;

namespace TelmeTra
{
	
    /// <summary>
    /// Steam-backed leaderboard manager; the override flags below tell the shared base which
    /// features this backend offers, and scores are kept on Steam as integer milliseconds while
    /// callers see float seconds.
    /// </summary>
    public class SteamLeaderboards : LeaderboardManager
    {	const int SZ_INT = 4;				//size of an integer (bytes)
		/// <summary>
		/// Shift width used when joining or splitting the Workshop id across the int details of an
		/// entry.
		/// </summary>
		const int BITS_PER_INT = 32;		//number of bits that fit into an integer
		/// <summary>
		/// Two 32-bit details carry one 64-bit Workshop id, so both GetAttachmentId overloads and
		/// the download buffer depend on this count.
		/// </summary>
		const int NUM_INTS_PER_ID = 2;
        /// <summary>
        /// Name of the replay file written into the staging folder before upload and looked up
        /// inside an installed non-legacy item.
        /// </summary>
        public const string ATTACHMENT_FILE_NAME = "ghostreplay.dat";
        /// <summary>
        /// GetCallId pre-increments, so this zero value is never handed to a request; writing it
        /// into currentCallId therefore makes every pending callback stale.
        /// </summary>
        static readonly ulong INVALID_CALL_ID = 0;
		/// <summary>
		/// Subfolder of the app install directory whose whole contents are submitted as the
		/// Workshop item content.
		/// </summary>
		private const string TEMP_ATTACHMENT_FOLDER = "temp";
		/// <summary>
		/// Static, so ids keep rising across instances and never repeat within one process.
		/// </summary>
		static ulong s_CallId = INVALID_CALL_ID;

        // Eah request to steam has a callback that will be executed asynchronously. To prevent a second opeation with the same semantics
        // from disrupting the one already in place we use a unique identifier that will be passed to every async callback. If the id captured
        // in the callback doesn't match the latest id issued it will result in early exit to prevent any corruption ot state.
		ulong currentCallId;
        ulong lastSetCallId;
		/// <summary>
		/// These CallResult fields keep the registration for the latest native call referenced
		/// while it is pending; each new request of the same kind overwrites its field.
		/// </summary>
		CallResult<LeaderboardFindResult_t> findOp;
		CallResult<LeaderboardScoresDownloaded_t> getOp;
		CallResult<LeaderboardScoreUploaded_t> setOp;
        CallResult<CreateItemResult_t> attachmentOp;
        CallResult<SubmitItemUpdateResult_t> attachmentUpdateOp;
        CallResult<DownloadItemResult_t> downloadAttachmentOp;
        private CallResult<RemoteStorageSubscribePublishedFileResult_t> subscribeOp;

		/// <summary>
		/// Single-user list reused by GetScoreForUser, cleared and refilled on each call.
		/// </summary>
		List<CrossPlatformUser> usersBuffer;

        internal SteamLeaderboards()
        { usersBuffer = new List<CrossPlatformUser>(); }

        /// <summary>
        /// Pre-increment means the first id is 1, keeping 0 free as the invalid marker.
        /// </summary>
        static ulong GetCallId()
        { return ++s_CallId; }

        public override bool CheckValuesBeforeSubmittingUpdate()
        { return true; }

        public override bool SupportsAttachments()
        { return true; }

        public override bool SupportsFetchingBatchedUsersScores()
        { return true; }

        /// <summary>
        /// Ranks are passed through from Steam's global rank, which starts at 1.
        /// </summary>
        public override bool RanksStartAt0()
        { return false; }

        protected override bool IsValidFetchUser(CrossPlatformUser user)
        {
            return base.IsValidFetchUser(user);
        }

        /// <summary>
        /// Pushing is allowed only for the Steam account signed in on this machine.
        /// </summary>
        protected override bool IsValidPushUser(CrossPlatformUser user)
        {
			if (!base.IsValidPushUser(user))
				return false;

            CSteamID id = SteamUser.GetSteamID();
            // The 64-bit SteamID is compared as a decimal string because user UIDs are strings.
            return id.m_SteamID.ToString() == user.GetUID();
		}

		/// <summary>
		/// Resolves the leaderboard, then hands off to UploadToLeaderboard, which stores the
		/// attachment before the score. A null currentAttachmentId means a new Workshop item is
		/// created; otherwise the existing item is overwritten.
		/// </summary>
		protected override void SetScoreForUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, float value, object currentAttachmentId, byte[] attachment, Operation<OpCallbackData4<EResult, EResult, int, object>> onResult)
		{     
			ulong callId = GetCallId();
			currentCallId = callId;

			FindLeaderboard (leaderboard, season, (findSuccess, hLeaderboard) =>
			{
				// A newer request or a cancel changed currentCallId while the find was pending, so
				// this result is dropped and the operation cancelled.
				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}

				if (findSuccess == EResult.Success)
				{
					// currentAttachmentId must hold a boxed ulong; unboxing any other type throws
					// InvalidCastException.
					PublishedFileId_t idForPut = currentAttachmentId == null ? PublishedFileId_t.Invalid : new PublishedFileId_t((ulong)currentAttachmentId);
					UploadToLeaderboard (hLeaderboard, value, idForPut, attachment, callId, onResult);
				}
				else
				{
					// When the find fails, both the score and attachment results carry the find
					// error, with rank -1 and no id.
					onResult.GetCallbackData ().SetResult (findSuccess, findSuccess, -1, null);
					onResult.Complete (false);
				}
			});
		}

		/// <summary>
		/// Reuses the batched users path with a one-element list and an inner operation whose
		/// handler turns the returned list into one entry for onResult.
		/// </summary>
		protected override void GetScoreForUser(CrossPlatformUser user, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, LeaderboardEntry>> onResult)
		{
			ulong callId = GetCallId();
			currentCallId = callId;
			OpCallbackData2<EResult, List<LeaderboardEntry>> dataHandler = new OpCallbackData2<EResult, List<LeaderboardEntry>>((getResult, entries) =>
			{
				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}

				if (getResult == EResult.Success)
				{
					if (entries != null && entries.Count > 0)
					{
						// Only one user was requested, so the first entry is that user's.
						onResult.GetCallbackData().SetResult (getResult, entries [0]);
						onResult.Complete (true);
					}
					else
					{
						// Steam Leaderboards do not return the current user if they don't have an entry in the leaderboard.
						onResult.GetCallbackData ().SetResult (EResult.Success, new LeaderboardEntry (-1, user, -1));
						onResult.Complete (true);
					}
				}
				else
				{
					onResult.GetCallbackData().SetResult (getResult, null);
					onResult.Complete (false);
				}
			}, EResult.MiscFailure, null, EResult.Canceled, null);
			// The inner operation is tied to the caller's queue operation, and it is what
			// GetScoresForUsersWithCallId completes.
			Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> internalOp = new Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> (this, onResult.GetQueueOp (),
				dataHandler, 20f, false);
			internalOp.Run ();

			usersBuffer.Clear ();
			usersBuffer.Add (user);
			// The same callId is passed on so the inner request does not count as stale; going
			// through GetScoresForUsers would issue a fresh id and make the handler above cancel.
			GetScoresForUsersWithCallId (usersBuffer, leaderboard, season, callId, internalOp);
		}

		/// <summary>
		/// Downloads the friends' entries of the current user for the leaderboard, with the same
		/// find-then-download chain and stale checks as the other getters.
		/// </summary>
		protected override void GetCurrentuserFriendsScores(ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
		{
			ulong callId = GetCallId();
			currentCallId = callId;

			FindLeaderboard (leaderboard, season, (findResult, hLeadderboard) =>
			{
				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}

				if (findResult == EResult.Success)
				{
					// Steamworks does not use the 0, 0 range for friends requests; the whole
					// friends set is returned.
					SteamAPICall_t nativeCall = SteamUserStats.DownloadLeaderboardEntries (hLeadderboard.m_hSteamLeaderboard, ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends, 0, 0);
					DownloadAndFetchEntries(nativeCall, (fetchResult, entries, totalEntriesInLeaderboard) =>
					{
						if (currentCallId != callId)
						{
							onResult.SafeCancelQueueOrOperation ();
							return;
						}
						onResult.GetCallbackData ().SetResult (fetchResult, entries);
						onResult.Complete (fetchResult == EResult.Success);
					});
				}
				else
				{
					onResult.GetCallbackData ().SetResult (findResult, null);
					onResult.Complete (false);
				}
			});
		}

		/// <summary>
		/// Fetches a window of global entries centred on the current user, roughly count rows in
		/// size.
		/// </summary>
		protected override void GetCurrentUserSurroundingScores(int count, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
		{
			ulong callId = GetCallId();
			currentCallId = callId;

			FindLeaderboard (leaderboard, season, (findResult, hLeadderboard) =>
			{
				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}
				
				if (findResult == EResult.Success)
				{
					// Example: count 5 gives startOffset 2 and endOffset 3, so the range is -2..3
					// relative to the user; count 4 gives -2..2.
					int startOffset = count/2;								//this everything is split for prettines, no actual meaning
					int endOffset = startOffset + count % 2;
					SteamAPICall_t nativeCall = SteamUserStats.DownloadLeaderboardEntries (hLeadderboard.m_hSteamLeaderboard, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, -startOffset, endOffset);	//count/2 represents an integer dovision
					DownloadAndFetchEntries(nativeCall, (fetchResult, entries, totalEntriesInLeaderboard) =>
					{
						if (currentCallId != callId)
						{
							onResult.SafeCancelQueueOrOperation ();
							return;
						}
						onResult.GetCallbackData ().SetResult (fetchResult, entries);
						onResult.Complete (fetchResult == EResult.Success);
					});
				}
				else{
					onResult.GetCallbackData ().SetResult (findResult, null);
					onResult.Complete (false);
				}
			});
		}

		/// <summary>
		/// Requests global ranks startRank through startRank+count-1 inclusive; for example,
		/// startRank 1 and count 10 asks for ranks 1..10.
		/// </summary>
		protected override void GetScoresForRanks(int startRank, int count, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
		{
			ulong callId = GetCallId();
			currentCallId = callId;

			FindLeaderboard (leaderboard, season, (findResult, hLeadderboard) =>
			{
				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}

				if (findResult == EResult.Success)
				{
					SteamAPICall_t nativeCall = SteamUserStats.DownloadLeaderboardEntries (hLeadderboard.m_hSteamLeaderboard, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, startRank,startRank+count-1);
					DownloadAndFetchEntries(nativeCall, (fetchResult, entries, totalEntriesInLeaderboard) =>
					{
						if (currentCallId != callId)
						{
							onResult.SafeCancelQueueOrOperation ();
							return;
						}
						onResult.GetCallbackData().SetResult (fetchResult, entries);
						onResult.Complete (fetchResult == EResult.Success);
					});
				}
				else{
					onResult.GetCallbackData ().SetResult (findResult, null);
					onResult.Complete (false);
				}
			});
		}

		/// <summary>
		/// Starts a fresh request id, then shares the batched path with GetScoreForUser.
		/// </summary>
		protected override void GetScoresForUsers(List<CrossPlatformUser> users, ELeaderboardId leaderboard, int season, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
		{
			ulong callId = GetCallId();
			currentCallId = callId;
			GetScoresForUsersWithCallId(users, leaderboard, season, callId, onResult);
		}

		/// <summary>
		/// Takes the caller's callId instead of issuing one, so callers can chain onto an id they
		/// already registered.
		/// </summary>
		void GetScoresForUsersWithCallId(List<CrossPlatformUser> users, ELeaderboardId leaderboard, int season, ulong callId, Operation<OpCallbackData2<EResult, List<LeaderboardEntry>>> onResult)
		{
			// Requests for more than 100 users complete at once with InvalidUser and no native
			// call; 100 is the per-request user limit of the Steam batched download.
			if (users.Count > 100)
			{
				onResult.GetCallbackData ().SetResult (EResult.InvalidUser, null);
				onResult.Complete (false);
				return;
			}

			FindLeaderboard (leaderboard, season, (findResult, hLeaderboard) =>
			{
				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}

				if (findResult == EResult.Success)
				{
					// Create a native array with the users we're requesting form Steam
					CSteamID[] nativeUsers = new CSteamID[users.Count];
					for (int i = 0; i < nativeUsers.Length; i++)
					{
						// Every user in the list must be a PCSteamUser, or the cast throws
						// InvalidCastException inside the find callback.
						PCSteamUser steamUser = (PCSteamUser) users[i];
						nativeUsers [i] = steamUser.GetSteamUser ();
					}

					// Proceed with the request
					SteamAPICall_t nativeCall = SteamUserStats.DownloadLeaderboardEntriesForUsers (hLeaderboard.m_hSteamLeaderboard, nativeUsers, nativeUsers.Length);

					// The total-entries argument is ignored here; only the result and the entries
					// reach onResult.
					DownloadAndFetchEntries(nativeCall, (fetchResult, entries, totelEntriesInLeaderboard) =>
					{
						if (currentCallId != callId)
						{
							onResult.SafeCancelQueueOrOperation ();
							return;
						}
						onResult.GetCallbackData ().SetResult (fetchResult, entries);
						onResult.Complete (fetchResult == EResult.Success);

					});
				}
				else
				{
					// Could not find the leaderboard
					onResult.GetCallbackData ().SetResult (findResult, null);
					onResult.Complete (false);
				}
			});
		}

		/// <summary>
		/// Installs the Workshop item whose id the entry carries, then reads the replay bytes from
		/// disk into the operation result. The entry must hold a boxed ulong attachment id, because
		/// it is unboxed directly below.
		/// </summary>
		protected override void GetAttachment(ELeaderboardId leaderboard, int season, LeaderboardEntry entry, Operation<OpCallbackData2<EResult, object>> onResult, Action<Downloader> onDownloadStarted)
		{
			ulong callId = GetCallId();
			currentCallId = callId;

			PublishedFileId_t id = new PublishedFileId_t((ulong) entry.attachmentId);
			SteamWorkshopDownloader dl = new SteamWorkshopDownloader (id, false, true);
            // Lets the caller observe or track the download once it begins.
            dl.onDownloadStarted += onDownloadStarted;
			// Declared as null first so the lambda can refer to itself and unsubscribe when it
			// runs.
			Action<Downloader, Downloader.EResult> handler = null;
            handler = (obj, result) =>
			{
                dl.onDownloadFinished -= handler;                                           //in order to not leak memory since we subscribe to the handler multiple times

				if (currentCallId != callId)
				{
					onResult.SafeCancelQueueOrOperation ();
					return;
				}

				// An item that needs no update is read the same way as a fresh download, since
				// both leave installed files to read.
				if (result == Downloader.EResult.Success || result == Downloader.EResult.NoUpdateRequired)      // get the path
				{
					ulong sizeOnDisk;
					string rootPathOnDisk;
					string finalPathOnDisk;
					uint timestamp;
					// Install info must succeed with a non-empty path; 256 is the size of the path
					// buffer requested from Steam.
					if (Steamworks.SteamUGC.GetItemInstallInfo (id, out sizeOnDisk, out rootPathOnDisk, 256, out timestamp) && !string.IsNullOrEmpty (rootPathOnDisk))
					{
						uint itemState = Steamworks.SteamUGC.GetItemState (id);

						// The item might be downloaded as an actual path or inside a zip archive.
                        if ((itemState & (uint) Steamworks.EItemState.k_EItemStateLegacyItem) == (uint) Steamworks.EItemState.k_EItemStateLegacyItem)
                        {
                            finalPathOnDisk = rootPathOnDisk;
                        }
                        else
                        {
                            // Trailing separators are trimmed first so exactly one "/" joins the
                            // folder and file name.
                            finalPathOnDisk = rootPathOnDisk.TrimEnd(SaveGameManager.POSSIBLE_PATH_SEPARATORS);
                            finalPathOnDisk += "/" + ATTACHMENT_FILE_NAME;
                        }

						// A missing file completes as MiscFailure rather than letting ReadAllBytes
						// throw.
						if (!File.Exists (finalPathOnDisk))
						{
							onResult.GetCallbackData ().SetResult (EResult.MiscFailure, null);
							onResult.Complete (false);
							return;
						}

						byte[] attachment;
						EResult readAttachmentResult;
						// Any read exception becomes MiscFailure with a null attachment.
						try
						{
							attachment = File.ReadAllBytes (finalPathOnDisk);
							readAttachmentResult = EResult.Success;
						}
						catch (Exception)
						{
							attachment = null;
							readAttachmentResult = EResult.MiscFailure;
						}

						onResult.GetCallbackData ().SetResult (readAttachmentResult, attachment);
						onResult.Complete (readAttachmentResult == EResult.Success);
						return;
					}
					else
					{
						onResult.GetCallbackData ().SetResult (EResult.MiscFailure, null);
						onResult.Complete (false);
						return;
					}
				}
				else
				{
					// Other downloader outcomes are mapped to a leaderboard result and complete
					// with no attachment.
					EResult adaptedEnum = DownloadResultToLeaderboardResult (result);
					onResult.GetCallbackData ().SetResult (adaptedEnum, null);
					onResult.Complete (false);
					return;
				}
            };
            dl.onDownloadFinished += handler;
			// If the download cannot even start, the operation completes at once with a
			// network-aware failure cause.
			if (!dl.InitiateDownload ())
			{
				EResult failCause = GetNonIOFailureCause ();
				onResult.GetCallbackData ().SetResult (failCause, null);
				onResult.Complete (false);
				return;
			}
		}

		/// <summary>
		/// Resetting to the invalid id makes every pending callback fail its id check and cancel
		/// its operation.
		/// </summary>
		protected override void CancelOngoingOperation()
		{
			currentCallId = INVALID_CALL_ID;
		}

		#region Steam Remote Storage

        /// <summary>
        /// An invalid id means no item exists yet, so one is created; any other id is overwritten
        /// in place.
        /// </summary>
        void CreateOrUpdateAttachment(byte[] data, PublishedFileId_t attachmentId, Action<EResult, PublishedFileId_t> onResult)
        {
            if (attachmentId != PublishedFileId_t.Invalid)
                UpdateAttachment(data, attachmentId, onResult);
            else
                CreateAttachment(data, onResult);
        }

        /// <summary>
        /// Creates a Steam Remote Storage entry and attaches the array passed through. Steam has a limitation of 6MB per piece of Remote Storage data.
        /// </summary>
        void CreateAttachment(byte[] attachment, Action<EResult, PublishedFileId_t> onCreated)
        {
            // With no callback, nothing is created and no native call is made.
            if (onCreated == null)
                return;

            // The item is created as a game-managed Workshop item for this app.
            SteamAPICall_t call = SteamUGC.CreateItem (SteamUtils.GetAppID (), EWorkshopFileType.k_EWorkshopFileTypeGameManagedItem);
            if (call == SteamAPICall_t.Invalid)
            {
                onCreated.Invoke (GetNonIOFailureCause (), new PublishedFileId_t ());
                return;
            }

            // Maps the Steam creation result onto the leaderboard result enum; account problems
            // become InvalidUser, and transient server or network failures go through
            // GetNonIOFailureCause.
            attachmentOp = new CallResult<CreateItemResult_t> ((itemCreation, creationIOFailure) =>
            {
                EResult creationResult;
                if (creationIOFailure)
                    creationResult = EResult.MiscFailure;
                else
                {
                    switch (itemCreation.m_eResult)
                    {
                        case Steamworks.EResult.k_EResultOK:
                        case Steamworks.EResult.k_EResultAdministratorOK:
                            // An OK result without a valid item id counts as a failure.
                            if (itemCreation.m_nPublishedFileId != PublishedFileId_t.Invalid)
                            {
                                creationResult = EResult.Success;
                                // A pending workshop legal agreement opens the overlay for the
                                // user, but the creation still counts as a success.
                                if (itemCreation.m_bUserNeedsToAcceptWorkshopLegalAgreement)
                                    HandleWorkshopUserAgreement(itemCreation.m_nPublishedFileId);
                            }
                            else
                                creationResult = GetNonIOFailureCause();
                            break;
                        case Steamworks.EResult.k_EResultAccountNotFound:
                        case Steamworks.EResult.k_EResultAccountDisabled:
                        case Steamworks.EResult.k_EResultAccountLockedDown:
                            creationResult = EResult.InvalidUser;
                            break;
                        case Steamworks.EResult.k_EResultServiceUnavailable:
                            creationResult = EResult.ServiceUnavailable;
                            break;
                        case Steamworks.EResult.k_EResultAccessDenied:
                        case Steamworks.EResult.k_EResultFail:
                        case Steamworks.EResult.k_EResultBadResponse:
                        case Steamworks.EResult.k_EResultExpired:
                        case Steamworks.EResult.k_EResultRemoteDisconnect:
                        case Steamworks.EResult.k_EResultRemoteCallFailed:
                            creationResult = GetNonIOFailureCause();
                            break;
                        default:
                            creationResult = EResult.MiscFailure;
                            break;
                    }
                }
                // On success, creation chains into UpdateAttachment with the same callback, so
                // onCreated finally reports the content upload result, not just the creation.
                if (creationResult == EResult.Success)
                    UpdateAttachment(attachment, itemCreation.m_nPublishedFileId, onCreated);
                else
                    onCreated.Invoke(creationResult, itemCreation.m_nPublishedFileId);
            });
            // Binding the call handle is what makes the lambda above run when Steam answers.
            attachmentOp.Set (call);
        }

        /// <summary>
        /// Writes the bytes into the staging folder, points a Workshop update at that folder with
        /// public visibility, and submits it. The staging file is removed on each failure after it
        /// is written and after the submit result arrives, and onResult always receives the
        /// workshopId it was given.
        /// </summary>
        void UpdateAttachment(byte[] data, PublishedFileId_t workshopId, Action<EResult, PublishedFileId_t> onResult)
        {
            string appFolderPath;
            // A return of 0 means Steam gave no install directory, so nothing is written or
            // uploaded.
            uint r2 = SteamApps.GetAppInstallDir(SteamUtils.GetAppID(), out appFolderPath, 1000);          //get our app path
            if (r2 < 1)
            {
                onResult.Invoke(EResult.MiscFailure, workshopId);
                return;
            }

            appFolderPath += "/" + TEMP_ATTACHMENT_FOLDER; 				//the steam runtime extracts the zip into this

            string fileDestinationPath = appFolderPath + "/" + ATTACHMENT_FILE_NAME;

            // Creating the folder, clearing the old file and writing the new one share one try, so
            // any IO exception reports MiscFailure before any Steam call.
            try
            {
                if(!Directory.Exists(appFolderPath))
                {
                    Directory.CreateDirectory(appFolderPath);
                }

                string[] filesInside = Directory.GetFiles(appFolderPath);
                for (int i = 0; i < filesInside.Length; ++i)
                {
                    File.Delete(fileDestinationPath);
                }

                // WriteAllBytes replaces any existing file of the same name.
                File.WriteAllBytes(fileDestinationPath, data);
            }
            catch (Exception e)
            {
                onResult.Invoke(EResult.MiscFailure, workshopId);
                return;
            }

            //the steam runtime extracts a zip; game has to be built so that all runtime files are inside a folder
            //that can be autocompressed to a zip -> whole folder will be extracted
            UGCUpdateHandle_t updateHandle = SteamUGC.StartItemUpdate(SteamUtils.GetAppID(), workshopId);
            // A failure to get a handle, set the content folder or set public visibility removes
            // the staging file and reports MiscFailure; public visibility is what lets other
            // players download the replay.
            if (updateHandle == UGCUpdateHandle_t.Invalid || !SteamUGC.SetItemContent(updateHandle, appFolderPath) || !SteamUGC.SetItemVisibility(updateHandle, ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic))
            {
                // Cleanup errors are swallowed so the caller still gets the MiscFailure result.
                try
                {
                    File.Delete(fileDestinationPath);
                }
                catch (Exception e)
                {
                }
                onResult.Invoke(EResult.MiscFailure, workshopId);
                return;
            }

            
            // Submits with a fixed change note; an invalid handle means the submit never started.
            SteamAPICall_t call = SteamUGC.SubmitItemUpdate(updateHandle, "Light Fall ghost replay update.");
            if(call == SteamAPICall_t.Invalid)
            {
                try
                {
                    File.Delete(fileDestinationPath);
                }
                catch (Exception e)
                {
                }

                onResult.Invoke(EResult.MiscFailure, workshopId);
                return;
            }


            // Uses the same result mapping as item creation, including the legal agreement prompt
            // on success.
            attachmentUpdateOp = new CallResult<SubmitItemUpdateResult_t>((itemUpdate, updateIOFailure) =>
            {
                EResult updateResult;
                if (updateIOFailure)
                    updateResult = EResult.MiscFailure;
                else
                {
                    switch (itemUpdate.m_eResult)
                    {
                        case Steamworks.EResult.k_EResultOK:
                        case Steamworks.EResult.k_EResultAdministratorOK:
                            updateResult = EResult.Success;
                            if (itemUpdate.m_bUserNeedsToAcceptWorkshopLegalAgreement)
                                HandleWorkshopUserAgreement(workshopId);
                            break;
                        case Steamworks.EResult.k_EResultAccountNotFound:
                        case Steamworks.EResult.k_EResultAccountDisabled:
                        case Steamworks.EResult.k_EResultAccountLockedDown:
                            updateResult = EResult.InvalidUser;
                            break;
                        case Steamworks.EResult.k_EResultServiceUnavailable:
                            updateResult = EResult.ServiceUnavailable;
                            break;
                        case Steamworks.EResult.k_EResultAccessDenied:
                        case Steamworks.EResult.k_EResultFail:
                        case Steamworks.EResult.k_EResultBadResponse:
                        case Steamworks.EResult.k_EResultExpired:
                        case Steamworks.EResult.k_EResultRemoteDisconnect:
                        case Steamworks.EResult.k_EResultRemoteCallFailed:
                            updateResult = GetNonIOFailureCause();
                            break;
                        default:
                            updateResult = EResult.MiscFailure;
                            break;
                    }
                }

                // The staging file is deleted only after the submit result, since the upload reads
                // from that folder while it is pending.
                try
                {
                    File.Delete(fileDestinationPath);
                }
                catch (Exception e)
                {
                }

                // The original workshopId is reported whether or not the update succeeded.
                onResult.Invoke(updateResult, workshopId);
            });
            attachmentUpdateOp.Set(call);
		}
        
        #endregion

        /// <summary>
        /// Opens the Steam overlay on a community page built from the item id, so the user can
        /// accept the agreement; it does not change any upload result.
        /// </summary>
        void HandleWorkshopUserAgreement(PublishedFileId_t id)
        {
            SteamFriends.ActivateGameOverlayToWebPage("steam://url/CommunityFilePage/" + id.m_PublishedFileId.ToString());
        }

		#region Utility

        /// <summary>
        /// This method is to be only used once we're sure that a network operation fails due to a generic reason. (not an IO failure).
        /// For example, once the official wrapper signals that procedures to read/write data on the disk do not fail we can assume either
        /// the operation failed for reasons unrelated to the user (anti cheat mismatch, client/server mismatch) or the user doesn't have 
        /// an Internet connection.
        /// In the first case we report a generic EResult.MiscFailure. In the second case we return
        /// EResult.NoConnection.
        /// </summary>
        EResult GetNonIOFailureCause()
        {
			// The result is NoConnection only when a platform exists and reports no network connection.
			// In all other cases it is MiscFailure.
			return (Singletons.platformManager != null && Singletons.platformManager.platform != null && !Singletons.platformManager.platform.HasNetworkConnection()) ? EResult.NoConnection : EResult.MiscFailure;
        }

        /// <summary>
        /// Parses and ULong out of an array of ints. If the array is bigger than NUM_INTS_PER_ID only the first NUM_INTS_PER_ID are processed
        /// and returned. The function to work requires the array to have at least NUM_INTS_PER_ID elements or the method will return false.
        /// </summary>
        bool GetAttachmentId(int[] steamLeaderboardDetails, out ulong id)
        {
            // Null or too-short arrays yield false with id 0.
            if (steamLeaderboardDetails == null || steamLeaderboardDetails.Length < NUM_INTS_PER_ID)
            {
                id = 0;
                return false;
            }

            // Longer arrays are copied down to their first NUM_INTS_PER_ID ints; the caller's
            // array is not changed.
            if (steamLeaderboardDetails.Length > NUM_INTS_PER_ID)
            {
                int[] IDS_ARRAY = steamLeaderboardDetails;
                steamLeaderboardDetails = new int[NUM_INTS_PER_ID];
                for (int i = 0; i < NUM_INTS_PER_ID; ++i)
                {
                    steamLeaderboardDetails[i] = IDS_ARRAY[i];
                }
            }

            id = 0;
            for (int i = 0; i < NUM_INTS_PER_ID; ++i)
            {
                // Going through uint keeps negative ints from sign-extending; for example, -1
                // becomes 0xFFFFFFFF, not all 64 bits set.
                ulong value = (ulong)(uint)steamLeaderboardDetails[i];
                // Index 0 supplies the low 32 bits and index 1 the high bits; for example, details
                // {5, 1} give 5 | (1 << 32) = 4294967301.
                id |= value << (BITS_PER_INT * i);
            }

            return true;
        }

        /// <summary>
        /// Splits a PublishedFileId_t into NUM_INTS_PER_ID ints.
        /// </summary>
        int[] GetAttachmentId(PublishedFileId_t attachmentId)
        {
            int[] ret = new int[NUM_INTS_PER_ID];

            ulong processedId = (ulong)attachmentId;
            for (int i = 0; i < NUM_INTS_PER_ID; ++i)
            {
                // Inverse of the overload above: 4294967301 splits into {5, 1}. The int cast keeps
                // the bit pattern, so a half with its top bit set comes out negative.
                ret[i] = (int)(processedId >> (BITS_PER_INT * i));
            }
            return ret;
        }

        /// <summary>
        /// Convert a value from seconds to miliseconds.
        /// </summary>
        int SecondsToMs(float secs)
        { return (int)(secs * 1000); }

        /// <summary>
        /// Reverses SecondsToMs, which truncates toward zero; for example, 1.2345 s uploads as 1234
        /// ms and reads back as 1.234 s.
        /// </summary>
        float MsToSeconds(int ms)
        { return ms / 1000.0f; }
        #endregion

		#region Leaderboard Steam API

		/// <summary>
		/// Looks up the leaderboard by the season-specific name from ToStringForSeason; a null
		/// callback returns without any native call.
		/// </summary>
		void FindLeaderboard(ELeaderboardId leaderboard, int season, Action<EResult, LeaderboardFindResult_t> onFound)
		{
			if (onFound == null)
				return;

			SteamAPICall_t nativeCall = SteamUserStats.FindLeaderboard (leaderboard.ToStringForSeason(season));
			// An invalid call handle reports the failure synchronously with a default result
			// struct.
			if (nativeCall == SteamAPICall_t.Invalid)
			{
				onFound.Invoke (GetNonIOFailureCause(), default(LeaderboardFindResult_t));
				return;
			}

			findOp = new CallResult<LeaderboardFindResult_t> ((hLeaderboard, findIOFailure) =>
				{
					EResult resultCause;
					// An IO failure maps to MiscFailure, and a not-found board maps to
					// NoConnection or MiscFailure depending on the network state.
					if (findIOFailure)
						resultCause = EResult.MiscFailure;
					else if (hLeaderboard.m_bLeaderboardFound == 0)
						resultCause = GetNonIOFailureCause ();
					else
						resultCause = EResult.Success;

					// The raw result struct is passed even on failure; callers must check the
					// result before using its handle.
					onFound.Invoke (resultCause, hLeaderboard);
				});
			findOp.Set (nativeCall);
		}

		/// <summary>
		/// Converts a pending native download into a list of LeaderboardEntry, then reports the
		/// result, the entries and the leaderboard's total entry count. Any failure reports null
		/// entries and -1 as the total.
		/// </summary>
		void DownloadAndFetchEntries(SteamAPICall_t nativeDownloadCall, Action<EResult, List<LeaderboardEntry>, int> onCompleted)
		{
            if (onCompleted == null)
                return;

            if (nativeDownloadCall == SteamAPICall_t.Invalid)
            {
                onCompleted.Invoke(GetNonIOFailureCause(), null, -1);
                return;
            }

            getOp = new CallResult<LeaderboardScoresDownloaded_t> ((hGetScores, getIOFailure) =>
            {
                if (getIOFailure)
                {
                    onCompleted.Invoke(EResult.MiscFailure, null, -1);
                    return;
                }


                // Capacity is set to the reported count; skipped empty rows just leave it unused.
                List<LeaderboardEntry> entries = new List<LeaderboardEntry>(hGetScores.m_cEntryCount);               //we set the array size so that we don't have to do several mallocs

                LeaderboardEntry_t nativeEntry;
                // One details buffer is reused for every row; each row's id is extracted before
                // the next call overwrites it.
                int[] details = new int[NUM_INTS_PER_ID];
                for (int i = 0; i < hGetScores.m_cEntryCount; ++i)
                {
                    // Steam entries will return "true" whenever they're not null. If we try to fetch a GlobalAroundUser batch
                    // of size 10, eventhough there are less than 10 users, the entries will contain EMPTY entries for those that
                    // we just don't have.
                    // For example. If we only have 3 users on the leaderboards and we try to fetch a batch of 10 around the current
                    // user, we're going to get back an array of 10 items. But the first 7 items will have the following data:
                    // stDetails = 0, nGlobalRank = 0, nScore = 0, scoreDetailsArray = null

                    // We avoid these items to be added to our local list by simply ignoring empty entries.
                    if (!SteamUserStats.GetDownloadedLeaderboardEntry(hGetScores.m_hSteamLeaderboardEntries, i, out nativeEntry, details, NUM_INTS_PER_ID))
                    {
                        continue;
                    }

                    // Rows of a signed-in local user reuse that user object; all other rows get a
                    // remote user built from the SteamID, with avatar loading off.
                    CrossPlatformUser user = CrossPlatformUser.FindLocalUser(u => u.IsValidSafe() && u.GetUID() == nativeEntry.m_steamIDUser.m_SteamID.ToString());
                    if (user == null)
                    {
                        user = CrossPlatformUser.CreateRemoteUser(new RemoteUserData() { steam = nativeEntry.m_steamIDUser, loadAvatar = false, local = String.Empty });
                        user.Refresh();
                    }

                    object attachmentId;
                    // Only rows carrying exactly two details get an attachment id; rows with any
                    // other count get null.
                    if(details.Length == nativeEntry.m_cDetails)
                    {
                        ulong detailsAsUlong;
                        attachmentId = GetAttachmentId(details, out detailsAsUlong) ? (object)detailsAsUlong : null;
                    }
                    else
                    {
                        attachmentId = null;
                    }

                    // The global rank is passed through as Steam reports it, and the millisecond
                    // score is converted to seconds.
                    entries.Add(new LeaderboardEntry(nativeEntry.m_nGlobalRank, user, MsToSeconds(nativeEntry.m_nScore), attachmentId));       //entry created
                }

                // The total is the size of the whole leaderboard, not of this batch.
                onCompleted.Invoke(EResult.Success, entries, SteamUserStats.GetLeaderboardEntryCount(hGetScores.m_hSteamLeaderboard));

            });
			getOp.Set (nativeDownloadCall);					//callback for async download call
        }

		/// <summary>
		/// Stores the attachment first, then uploads the score with the item id in its details, and
		/// completes with both results, the new global rank and the item id.
		/// </summary>
		void UploadToLeaderboard(LeaderboardFindResult_t hLeaderboard, float value, PublishedFileId_t currentAttachmentId, byte[] attachment, ulong callId, Operation<OpCallbackData4<EResult, EResult, int, object>> onCompleted)
		{
			if (onCompleted == null)
				return;

			// A handle from a failed find fails both results without touching storage.
			if (hLeaderboard.m_bLeaderboardFound == 0)
			{
				onCompleted.GetCallbackData ().SetResult (EResult.MiscFailure, EResult.MiscFailure, -1, null);
				onCompleted.Complete (false);
				return;
			}

			// The score is uploaded even if storing the attachment failed; in that case its
			// details are zeros.
			CreateOrUpdateAttachment (attachment, currentAttachmentId, (attachmentResult, id) =>
				{
					if (currentCallId != callId)
					{
						onCompleted.SafeCancelQueueOrOperation ();
						return;
					}

					int[] attachmentIdInts;
					if (attachmentResult == EResult.Success)
						attachmentIdInts = GetAttachmentId (id);
					else
					{
						attachmentIdInts = new int[NUM_INTS_PER_ID];
						for (int i = 0; i < NUM_INTS_PER_ID; ++i)
						{
							attachmentIdInts [i] = 0;
						}
					}

					// ForceUpdate replaces the user's stored score even when the new value is
					// worse; the score is sent as whole milliseconds.
					SteamAPICall_t nativeCall = SteamUserStats.UploadLeaderboardScore (hLeaderboard.m_hSteamLeaderboard, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate, SecondsToMs (value), attachmentIdInts, attachmentIdInts.Length);

					setOp = new CallResult<LeaderboardScoreUploaded_t> ((scoreUpload, uploadIOFailure) =>
						{
							// The id is checked again because the upload can finish after a newer
							// request has started.
							if (currentCallId != callId)
							{
								onCompleted.SafeCancelQueueOrOperation ();
								return;
							}

							EResult scoreUploadResult;
							if (uploadIOFailure)
								scoreUploadResult = EResult.MiscFailure;
							else if (scoreUpload.m_bSuccess == 0)
								scoreUploadResult = GetNonIOFailureCause ();
							else
							{
								scoreUploadResult = EResult.Success;
							}

							// Completion depends only on the score upload; the attachment outcome
							// is reported separately in the second slot.
							onCompleted.GetCallbackData ().SetResult (scoreUploadResult, attachmentResult, scoreUpload.m_nGlobalRankNew, id.m_PublishedFileId);
							onCompleted.Complete (scoreUploadResult == EResult.Success);
						});
					setOp.Set (nativeCall);
				});
		}
		#endregion
	}
}
