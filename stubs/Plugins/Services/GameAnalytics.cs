// Stand-in for the GameAnalytics SDK: events are logged and kept in Events for tests; nothing is sent.
using System.Collections.Generic;
using UnityEngine;

namespace GameAnalyticsSDK
{
    public static class GameAnalytics
    {
        public static readonly List<string> Events = new List<string>();

        public static void NewDesignEvent(string eventName)
        {
            Record("design " + eventName);
        }

        public static void NewDesignEvent(string eventName, float eventValue)
        {
            Record("design " + eventName + " " + eventValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public static void NewBusinessEventGooglePlay(string currency, int amount, string itemType, string itemId, string cartType, string receipt, string signature)
        {
            Record("business " + currency + " " + amount + " " + itemType + " " + itemId + " " + cartType);
        }

        public static void SetFacebookId(string facebookId)
        {
        }

        static void Record(string e)
        {
            lock (Events) Events.Add(e);
            Debug.Log("[GameAnalytics] " + e);
        }
    }
}
