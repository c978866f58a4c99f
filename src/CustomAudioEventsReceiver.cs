using DarkTonic.MasterAudio;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A simple component to allow us to hear custom music events from Master Audio.
/// </summary>
public class CustomAudioEventsReceiver : MonoBehaviour, ICustomEventReceiver
{
	/// <summary>
	/// All the events that will be subscribed to.
	/// </summary>
	private readonly List<string> eventsSubscribedTo = new List<string>() { EAudioEvent.MUSIC_CLIP_ENDED, EAudioEvent.MUSIC_CLIP_STARTED };

	private void Start()
	{
		CheckForIllegalCustomEvents();
	}

	private void OnEnable()
	{
		RegisterReceiver();
	}

	private void OnDisable()
	{
		UnregisterReceiver();
	}

	#region Custom event methods
	/// <summary>
	/// Just like function name suggests, this function will log an error if any Custom Music Event string this script is listening to has not been configured.
	/// </summary>
	public void CheckForIllegalCustomEvents()
	{
		for (int i = 0; i < eventsSubscribedTo.Count; ++i)
		{
			string customEventName = eventsSubscribedTo[i];

			if (!MasterAudio.CustomEventExists(customEventName))
			{
				// The log names this object, but not the missing event.
				Debug.LogError("Custom Event, listened to by '" + name + "', could not be found in MasterAudio.");
			}
		}
	}

	/// <summary>
	/// This function handles manually what to do when MasterAudio invokes a Custom Event, or a custom music event.
	/// This function must be implemented in order for the receiver script to work.
	/// </summary>
	/// <param name="customEventName">Name of event received. We can use it to write script cases for each custom event we triggered in MasterAudio.</param>
	/// <param name="originPoint">World positional vector received.</param>
	public void ReceiveEvent(string customEventName, Vector3 originPoint)
	{
		// Events not listed here are received and ignored silently.
		switch (customEventName)
		{
			case "MusicClipEnded":
				Debug.Log("Song ended");
				break;

			case "MusicClipStarted":
				Debug.Log("Song started");
				break;
		}
	}

	/// <summary>
	/// Implement this function to return true for all custom events by name that you want to receive from Master Audio.
	/// This function gets used to display event names in the custom audio event dropdowns in Master Audio.
	/// </summary>
	/// <param name="customEventName">The name of the custom event</param>
	/// <returns></returns>
	public bool SubscribesToEvent(string customEventName)
	{
		// A null or empty name is refused before the list lookup, so unnamed events never count as
		// subscribed.
		if (string.IsNullOrEmpty(customEventName))
		{
			return false;
		}

		return eventsSubscribedTo.Contains(customEventName);
	}

	public void RegisterReceiver()
	{
		// Registering in OnEnable and removing in OnDisable keeps Master Audio from calling into a
		// disabled or destroyed receiver; the pair must stay matched.
		MasterAudio.AddCustomEventReceiver(this, transform);
	}

	public void UnregisterReceiver()
	{
		MasterAudio.RemoveCustomEventReceiver(this);
	}

	public IList<AudioEventGroup> GetAllEvents()
	{
		// A new list on every call, holding one group per subscribed name, so callers can change
		// it without touching eventsSubscribedTo.
		List<AudioEventGroup> events = new List<AudioEventGroup>();

		for (int i = 0; i < eventsSubscribedTo.Count; ++i)
		{
			events.Add(new AudioEventGroup()
			{
				customEventName = eventsSubscribedTo[i]
			});
		}

		return events;
	}
	#endregion 
}
