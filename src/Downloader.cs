/*
 * Base for downloads that announce their start and finish through two events, each raised at most
 * once per instance. Subclasses report validity and state and do the actual request.
 * InitiateDownload picks between reusing a running download, reporting an already finished item,
 * or starting a new one.
 */
using System;
using UnityEngine;

public abstract class Downloader
{
	public enum EResult
	{
		Success,
		NoUpdateRequired,
		InvalidUser,
		NotAllowed,
		NoConnection,
		ServiceUnavailable,
		MiscFailure,
		Timeout,
	}

	public abstract bool IsValid();
	public abstract bool IsDownloading();
	public abstract bool IsFinishedDownloading();

	private bool hasBroadcastStart;
	private bool hasBroadcastEnd;

	public event Action<Downloader> onDownloadStarted;
	public event Action<Downloader, EResult> onDownloadFinished;

	public Downloader() {
		this.hasBroadcastStart = false;
		this.hasBroadcastEnd = false;
	}

	/// <summary>
	/// Invalid items return false with no events. A download already running only raises the start
	/// event, and a finished one raises start then NoUpdateRequired.
	/// </summary>
	public bool InitiateDownload() {
		if(this.IsValid()) {
			if(this.IsDownloading()) {
				this.BroadcastOnDownloadStarted();
				return true;
			}
			if(this.IsFinishedDownloading()) {
				this.BroadcastOnDownloadStarted();
				this.BroadcastOnDownloadFinished(EResult.NoUpdateRequired);
				return true;
			}
			this.BroadcastOnDownloadStarted();
			return this.InitDownload_Internal();
		}
		return false;
	}

	protected abstract bool InitDownload_Internal();

	public float GetPercentage() {
		if(this.IsFinishedDownloading()) {
			return 1;
		}
		if(this.IsValid())
		{
			if(this.IsDownloading())
			{
				return GetDownloadPercentage_Internal();
			}
		}
		return 0;
	}

	protected abstract float GetDownloadPercentage_Internal();

	protected void BroadcastOnDownloadStarted()
	{
		if(this.hasBroadcastStart) return;
		this.hasBroadcastStart = true;
		onDownloadStarted.SafeInvoke(this);
	}

	protected void BroadcastOnDownloadFinished(EResult result)
	{
		if(this.hasBroadcastEnd) return;
		this.hasBroadcastEnd = true;
		onDownloadFinished.SafeInvoke(this, result);
	}

	/// <summary>
	/// Reports NoConnection only when a platform exists and says the network is down; otherwise
	/// ServiceUnavailable.
	/// </summary>
	protected EResult GetNonIOFailureCause()
	{
		if(Singletons.platformManager != null &&
		   Singletons.platformManager.platform != null &&
		   !Singletons.platformManager.platform.HasNetworkConnection())
		{
			return EResult.NoConnection;
		}
		return EResult.ServiceUnavailable;
	}
}
