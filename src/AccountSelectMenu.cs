using System.Collections.Generic;
using UnityEngine;
using SimpleJson;

/// <summary>
/// Lists the accounts known for this device, one AccountMenuItem each; a row's Use button switches
/// to that account. The list is refetched on open and after every account change.
/// </summary>
public class AccountSelectMenu : BaseMenuController
{
    /// <summary>
    /// Set on the first open, so the startup question about several accounts is not asked again.
    /// </summary>
    public static bool MenuVisited;

    public GameObject itemPrefab;
    public Transform itemRoot;

    List<GameObject> items = new List<GameObject>();

    void OnEnable()
    {
        MenuVisited = true;
        AccountHelper.OnAccountChanged += Refresh;
        Fill(AccountHelper.Accounts);
        Refresh();
    }

    void OnDisable()
    {
        AccountHelper.OnAccountChanged -= Refresh;
    }

    void Refresh()
    {
        AccountHelper.FetchAccounts(Fill);
    }

    void Fill(JsonArray accounts)
    {
        // A fetch may answer after the menu was closed or its scene unloaded.
        if (this == null || !isActiveAndEnabled) return;

        foreach (GameObject item in items)
        {
            Destroy(item);
        }
        items.Clear();

        foreach (object account in accounts)
        {
            GameObject item = Instantiate(itemPrefab);
            item.transform.SetParent(itemRoot, false);
            item.GetComponent<AccountMenuItem>().SetInfo((JsonObject)account);
            items.Add(item);
        }
    }
}
