using UnityEngine;

public class CommunitySample : MonoBehaviour
{
	/// <summary>
	/// The default channel name is serialized, so an instance in a scene can override it.
	/// </summary>
	public string twitchUser = "SampleStreamChannel";
}
