using System;
using SimpleJson;
using UnityEngine;

/// <summary>
/// Lists the accounts known for this device (GET /accounts, reply "accounts") and switches the
/// device login to one of them.
/// </summary>
public static class AccountHelper
{
    public static event Action OnAccountChanged;

    public static bool AccountsFetchSuccess { get; private set; }

    /// <summary>
    /// Empty until the first successful fetch; a failed fetch keeps the previous list.
    /// </summary>
    public static JsonArray Accounts { get; private set; }

    static AccountHelper()
    {
        Accounts = new JsonArray();
    }

    public static void FetchAccounts(Action<JsonArray> callback)
    {
        Backend.Instance.RequestJSON("/accounts", null, (Backend.JsonResponse response) =>
        {
            AccountsFetchSuccess = response.success;
            if (response.success)
                Accounts = response.json.GetArray("accounts");
            if (callback != null)
                callback(Accounts);
        });
    }

    /// <summary>
    /// The login is the account's device id with its player id as the password (as Backend.Login
    /// stores it). The account is locked to this real device, then the startup login runs again.
    /// On failure the previous login is restored.
    /// </summary>
    public static void UseAccount(JsonObject account, Action<bool> callback)
    {
        string oldDevice = Backend.Instance.myDevice;
        string oldPassword = PlayerPrefs.GetString("backend_password", string.Empty);

        Backend.Instance.myDevice = account.GetString("device", string.Empty);
        PlayerPrefs.SetString("backend_password", account.GetString("id", string.Empty));
        PlayerPrefs.Save();

        Backend.Instance.LockAccount((Backend.JsonResponse lockResult) =>
        {
            if (!lockResult.success)
            {
                Debug.LogError("Account lock failed: " + lockResult.message);
                Backend.Instance.myDevice = oldDevice;
                PlayerPrefs.SetString("backend_password", oldPassword);
                PlayerPrefs.Save();
                if (callback != null)
                    callback(false);
                return;
            }

            StartupHelper.Instance.BackendLogin((bool success) =>
            {
                if (success)
                {
                    FetchAccounts(null);
                    if (OnAccountChanged != null)
                        OnAccountChanged();
                }
                if (callback != null)
                    callback(success);
            });
        });
    }
}
