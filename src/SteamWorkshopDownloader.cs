/*
 * Downloads one Steam Workshop item, optionally subscribing to it first, and turns Steam's result
 * codes into Downloader results. The constructor snapshots the item's state, which drives
 * InitiateDownload's choice. A new download subscribes through a CallResult when asked, then calls
 * DownloadItem, whose completion arrives through a Callback that raises the finish event.
 */
using UnityEngine;
using Steamworks;

public class SteamWorkshopDownloader : Downloader
{
	private CallResult<RemoteStorageSubscribePublishedFileResult_t> subscribeOp;
	private Callback<DownloadItemResult_t> downloadOp;
	private bool isHighPriority;
	private bool doSubscribe;

	private bool isValid;
	private bool isFinishedDownloading;
	private bool isDownloading;

	public PublishedFileId_t workshopId {get; private set;}

	public SteamWorkshopDownloader(PublishedFileId_t id, bool subscribe = false, bool highPriority = true)
	{
		this.workshopId = id;
		this.doSubscribe = subscribe;
		this.isHighPriority = highPriority;

		// An Invalid id leaves all three flags false, so InitiateDownload returns false without
		// events.
		this.isValid = (this.workshopId != PublishedFileId_t.Invalid);
		if(this.isValid)
		{
			uint state = SteamUGC.GetItemState(this.workshopId);
			// Finished means installed and not flagged as needing an update. Example: a state with
			// both Installed and NeedsUpdate counts as not finished, so a new download is started.
			this.isFinishedDownloading = (state & (uint)EItemState.k_EItemStateInstalled) == (uint)EItemState.k_EItemStateInstalled &&
				(state & (uint)EItemState.k_EItemStateNeedsUpdate) != (uint)EItemState.k_EItemStateNeedsUpdate;
			this.isDownloading = (state & (uint)EItemState.k_EItemStateDownloading) == (uint)EItemState.k_EItemStateDownloading;
		}
	}

	~SteamWorkshopDownloader()
	{
		//if the downloader gets destroyed, kill any cbresult/callback and just let the download happen.
		this.downloadOp = null;
	}

	public override bool IsValid () {
		return this.isValid;
	}

	public override bool IsDownloading () {
		return this.isDownloading;
	}

	public override bool IsFinishedDownloading () {
		return this.isFinishedDownloading;
	}

	protected override bool InitDownload_Internal ()
	{
		if(this.doSubscribe)
		{
			SteamAPICall_t apiHandle = SteamUGC.SubscribeItem(this.workshopId);
			// An invalid call handle means the request was not issued; the finish event carries
			// the network-based failure cause and the method returns false.
			if(apiHandle == SteamAPICall_t.Invalid)
			{
				this.BroadcastOnDownloadFinished(this.GetNonIOFailureCause());
				return false;
			}
			else
			{
				// The field holds the CallResult until Steam answers. A true return from this
				// method means the request is pending, not completed.
				this.subscribeOp = new CallResult<RemoteStorageSubscribePublishedFileResult_t>((subscribe,subscribeIOFailure)=>{
					EResult result;
					if(subscribeIOFailure) //temporary condition
					{
						result = EResult.MiscFailure;
					}
					else
					{
						switch(subscribe.m_eResult)
						{
						case Steamworks.EResult.k_EResultOK:
						case Steamworks.EResult.k_EResultAdministratorOK:
							// An OK code with an Invalid file id is still treated as failure, with
							// the cause chosen by network state.
							if(subscribe.m_nPublishedFileId != PublishedFileId_t.Invalid) //may still fail if we're out of space
							{
								result = EResult.Success;
							}
							else {
								result = this.GetNonIOFailureCause();
							}
							break;
						case Steamworks.EResult.k_EResultAccountNotFound:
						case Steamworks.EResult.k_EResultAccountDisabled:
						case Steamworks.EResult.k_EResultAccountLockedDown:
							result = EResult.InvalidUser;
							break;
						case Steamworks.EResult.k_EResultServiceUnavailable: //service offline
							result = EResult.ServiceUnavailable;
							break;
						case Steamworks.EResult.k_EResultAccessDenied:
						case Steamworks.EResult.k_EResultFail:
						case Steamworks.EResult.k_EResultBadResponse:
						case Steamworks.EResult.k_EResultExpired:
						case Steamworks.EResult.k_EResultRemoteDisconnect:
						case Steamworks.EResult.k_EResultRemoteCallFailed:
							result = this.GetNonIOFailureCause();
							break;
						default:
							result = EResult.MiscFailure;
							break;
						}
					}
					// Only a successful subscribe moves on to the download; every other result
					// ends with the finish event.
					if(result == EResult.Success)
					{
						this.DownloadItem_Internal();
					}
					else
					{
						this.BroadcastOnDownloadFinished(result);
					}
				});
				this.subscribeOp.Set(apiHandle);
			}
		}
		else
		{
			this.DownloadItem_Internal();
		}
		return true;
	}

	protected override float GetDownloadPercentage_Internal ()
	{
		ulong itemDownloaded, itemTotalSize;
		// Example: 25 of 100 bytes gives 0.25. When the query fails or the total is zero, the
		// result falls back to 1 if the item was finished at construction, else 0.
		if(SteamUGC.GetItemDownloadInfo(this.workshopId, out itemDownloaded, out itemTotalSize))
		{
			if(itemTotalSize != 0)
			{
				return (float)itemDownloaded / (float)itemTotalSize;
			}
		}
		return this.isFinishedDownloading ? 1 : 0;
	}

	private void DownloadItem_Internal()
	{
		if(SteamUGC.DownloadItem(this.workshopId, this.isHighPriority))
		{
			// Results are filtered so that only one for this app and this workshop id raises the
			// finish event.
			this.downloadOp = new Callback<DownloadItemResult_t>((DownloadItemResult_t downloadedItem)=>{
				AppId_t appId = SteamUtils.GetAppID();
				if(downloadedItem.m_unAppID == appId && downloadedItem.m_nPublishedFileId == this.workshopId)
				{
					EResult result;
					// Same code mapping as the subscribe result, without the file id check.
					switch(downloadedItem.m_eResult)
					{
					case Steamworks.EResult.k_EResultOK:
					case Steamworks.EResult.k_EResultAdministratorOK:
						result = EResult.Success;
						break;
					case Steamworks.EResult.k_EResultAccountNotFound:
					case Steamworks.EResult.k_EResultAccountDisabled:
					case Steamworks.EResult.k_EResultAccountLockedDown:
						result = EResult.InvalidUser;
						break;
					case Steamworks.EResult.k_EResultServiceUnavailable: //service offline
						result = EResult.ServiceUnavailable;
						break;
					case Steamworks.EResult.k_EResultAccessDenied:
					case Steamworks.EResult.k_EResultFail:
					case Steamworks.EResult.k_EResultBadResponse:
					case Steamworks.EResult.k_EResultExpired:
					case Steamworks.EResult.k_EResultRemoteDisconnect:
					case Steamworks.EResult.k_EResultRemoteCallFailed:
						result = this.GetNonIOFailureCause();
						break;
					default:
						result = EResult.MiscFailure;
						break;
					}
					this.BroadcastOnDownloadFinished(result);
				}
				this.downloadOp = null;
			}, false);
		}
		else //download failed for some reason
		{
			this.downloadOp = null;
			// When DownloadItem refuses, an item already installed still counts as Success;
			// otherwise the failure cause depends on network state.
			uint state = SteamUGC.GetItemState(this.workshopId);
			bool hasInstalled = (state & (uint)EItemState.k_EItemStateInstalled) == (uint)EItemState.k_EItemStateInstalled;

			if(hasInstalled)
			{
				this.BroadcastOnDownloadFinished(EResult.Success);
			}
			else
			{
				this.BroadcastOnDownloadFinished(this.GetNonIOFailureCause());
			}
		}
	}
}
