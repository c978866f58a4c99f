// Stand-in for Unity's UnityEngine.Analytics: custom events are checked by Unity's rules and, when accepted, kept
// in Analytics.sentEvents instead of being sent over the network; the user id is kept as well.
using System.Collections.Generic;

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult
    {
        Ok = 0,
        NotInitialized = 1,
        AnalyticsDisabled = 2,
        TooManyItems = 3,
        SizeLimitReached = 4,
        TooManyRequests = 5,
        InvalidData = 6,
        UnsupportedPlatform = 7
    }

    public static class Analytics
    {
        /// <summary>Most parameters one custom event may carry.</summary>
        private const int MaxEventParameters = 10;

        /// <summary>The events accepted so far, in order: the name and a copy of the parameters.</summary>
        public static readonly List<KeyValuePair<string, Dictionary<string, object>>> sentEvents =
            new List<KeyValuePair<string, Dictionary<string, object>>>();

        /// <summary>While false every call answers AnalyticsDisabled and nothing is kept.</summary>
        public static bool enabled { get; set; } = true;

        /// <summary>The id last set by SetUserId.</summary>
        public static string userId { get; private set; }

        public static AnalyticsResult CustomEvent(string customEventName, Vector3 position)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "x", position.x },
                { "y", position.y },
                { "z", position.z }
            };
            return CustomEvent(customEventName, parameters);
        }

        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            if (!enabled)
            {
                return AnalyticsResult.AnalyticsDisabled;
            }
            if (string.IsNullOrEmpty(customEventName))
            {
                return AnalyticsResult.InvalidData;
            }
            if (eventData != null && eventData.Count > MaxEventParameters)
            {
                return AnalyticsResult.TooManyItems;
            }

            Dictionary<string, object> copy = eventData != null
                ? new Dictionary<string, object>(eventData)
                : new Dictionary<string, object>();
            sentEvents.Add(new KeyValuePair<string, Dictionary<string, object>>(customEventName, copy));
            return AnalyticsResult.Ok;
        }

        public static AnalyticsResult SetUserId(string id)
        {
            if (!enabled)
            {
                return AnalyticsResult.AnalyticsDisabled;
            }
            userId = id;
            return AnalyticsResult.Ok;
        }
    }
}
