// Stand-in for the OneSignal push SDK (legacy API): no push service; the player id is a GUID kept in PlayerPrefs, the push token is null.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class OneSignal
{
    public delegate void NotificationReceived(string message, Dictionary<string, object> additionalData, bool isActive);
    public delegate void IdsAvailable(string playerID, string pushToken);

    public static bool Subscribed;

    public static void Init(string appId, string googleProjectNumber, NotificationReceived inNotificationDelegate)
    {
    }

    public static void SetSubscription(bool enable)
    {
        Subscribed = enable;
    }

    public static void GetIdsAvailable(IdsAvailable inIdsAvailableDelegate)
    {
        string id = PlayerPrefs.GetString("OneSignalPlayerId", "");
        if (id == "")
        {
            id = Guid.NewGuid().ToString();
            PlayerPrefs.SetString("OneSignalPlayerId", id);
        }
        inIdsAvailableDelegate(id, null);
    }
}
