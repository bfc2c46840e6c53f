/*
 * Shows one account's details in a menu row and lets the player switch to that account. SetInfo
 * reads a JSON account record, fills the texts from its top-level and "economy" fields, adds rows
 * to the two parallel content texts, and sets the use button. OnUseButton later passes the same
 * stored record to AccountHelper.UseAccount while a wait popup is shown.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJson;
using I2.Loc;
using TMPro;

public class AccountMenuItem : MonoBehaviour
{
    public JsonObject accountInfo { get; private set; }

    public Text Username;
    public TextMeshProUGUI Level;
    public TextMeshProUGUI Rank;
    public TextMeshProUGUI Coins;
    public TextMeshProUGUI Diamonds;
    public Image ProfilePicture;
    public Text ContentTitle, ContentText;
    public Button UseButton;

    // True if the account was registered on this device
    public bool thisDevice { get; private set; }

    /// <summary>
    /// Parse failures, including an empty string for a missing field, are logged and the raw input
    /// is returned, so the row still shows something.
    /// </summary>
    string ParseDateString(string input)
    {
        try
        {
            System.DateTime dt = System.DateTime.Parse(input);
            return dt.ToShortDateString();
        }
        catch (System.Exception e)
        {
            Debug.LogError(e.Message);
            return input;
        }
    }

    public void SetInfo(JsonObject info)
    {
        // A record with no "device" field compares an empty string against
        // Backend.Instance.myDevice.
        thisDevice = info.GetString("device", string.Empty) == Backend.Instance.myDevice;

        accountInfo = info;

        var eco = info.GetJson("economy");

        Username.text = info.GetString("username", "Player");
        // Level is nested two objects deep, economy.xp.level, and shows 1 when absent.
        Level.text = eco.GetJson("xp").GetInt("level", 1).ToString();
        Rank.text = info.GetInt("rank", 0).ToString();
        Coins.text = eco.GetInt("coins", 0).ToString();
        Diamonds.text = eco.GetInt("diamonds", 0).ToString();

        // Cleared first because AddContentRow appends, so calling SetInfo again does not stack
        // rows.
        ContentTitle.text = string.Empty;
        ContentText.text = string.Empty;

        AddContentRow("Account id:", "#" + info.GetInt("id", 0));
        AddContentRow("Account created:", ParseDateString(info.GetString("created", string.Empty)));
        AddContentRow("Last login:", ParseDateString(info.GetString("last_login", string.Empty)));
        AddContentRow("Cars unlocked:", GetCarUnlockCount(eco) + " / " + CarManager.Instance.Cars.Count);

        if (thisDevice)
        {
            if (Backend.AccountInUse)
                Username.text += "<color=red> (IN USE!)</color>";
            else
                Username.text += "<color=green> (CURRENT)</color>";
        }

        // The row for this device's account is usable only while the account is flagged in use;
        // every other account is always usable.
        bool canUse = !thisDevice || Backend.AccountInUse;
        if (UseButton.interactable != canUse)
            UseButton.interactable = canUse;

        Profile.GetProfilePic(info.GetString("facebook", string.Empty), info.GetString("social", string.Empty), (spr) =>
        {
            // The picture arrives asynchronously, so the image may already be destroyed; a null
            // sprite keeps the current one.
            if (ProfilePicture != null && spr != null)
                ProfilePicture.sprite = spr;
        }, ProfilePictureSize.LARGE);
    }

    public void AddContentRow(string title, string content)
    {
        // Title and value are appended to separate texts, one line each, so the rows line up only
        // if both texts keep the same line count.
        ContentTitle.text += title + "\n";
        ContentText.text += content + "\n";
    }

    public void OnUseButton()
    {
        PopupController.Instance.ShowWaitForServer(ScriptLocalization.Get ("LOADING"), ScriptLocalization.Get ("WAITING_FOR_SERVER"), null);
        AccountHelper.UseAccount(accountInfo, (useSuccess) =>
        {
            if (!useSuccess)
            {
                Debug.LogError("Cannot use account!");
                PopupController.Instance.ShowPlainText("Server error", "An error happened while contacting server", null, true);
            }
            else
            {
                PopupController.Instance.Hide();
            }
        });
    }

    public static int GetCarUnlockCount(JsonObject economy)
    {
        var cars = economy.GetJson("cars");
        int unlocked = 0;

        // Counts the entries under economy.cars that pass IsCarUnlocked; with two cars, one fully
        // unlocked, this returns 1.
        foreach (var car in cars)
        {
            if (IsCarUnlocked((JsonObject)car.Value))
                unlocked++;
        }
        return unlocked;
    }

    public static bool IsCarUnlocked(JsonObject car)
    {
        // A car counts as unlocked only if every entry in "parts" is true; an empty array counts
        // as unlocked, and a non-boolean entry throws on the cast.
        var parts = car.GetArray("parts");
        for (int i = 0; i < parts.Count; i++)
        {
            bool val = (bool)parts[i];
            if (!val)
                return false;
        }
        return true;
    }
}
