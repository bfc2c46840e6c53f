/*
 * Drives one popup that persists across scenes. Each Show* method first hides every content panel
 * and both buttons through DisableContent, then turns on the one panel it needs, labels the
 * buttons and calls Show, which enables the canvas and camera, blocks input and slides the header
 * stripe in. Most Show* methods then store the caller's callback. The Yes and No handlers call
 * Hide and then invoke that callback with true or false, so only the most recent popup's callback
 * is ever answered. CheckMessages turns unseen server messages into a popup and marks them seen in
 * cloud prefs.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VallaNex;
using I2.Loc;
using SimpleJson;
using TMPro;

public class PopupController : MonoBehaviour
{
    /// <summary>
    /// Set to the last instance that ran Awake; callers reach the popup through it.
    /// </summary>
    public static PopupController Instance;
    /// <summary>
    /// While true, Hide returns at once: the Yes and No handlers still run their callbacks, but the
    /// popup stays up.
    /// </summary>
    public static bool ForceKeepOpen = false;

    /// <summary>
    /// Input field text captured on every Yes press, whatever kind of popup is showing; ShowInput
    /// callers read it in their callback.
    /// </summary>
    public static string LastInput;

    //bg stuff
    public GameObject stripe;
    public GameObject InputEater;
    public GameObject FadeBackground;
    public TextMeshProUGUI popupHeader;
    public TextMeshProUGUI plainMessage;
    public Button YesButton, NoButton;
    public InputField inputField;
    public Image yesIcon;

    //popup sub-controllers
    public GameObject inputRoot;
    public GameObject plainTextRoot;
    public GameObject upgradeRoot;
    public GameObject partRoot;
    public GameObject currencyRoot;
    public GameObject bundleRoot;
    public GameObject shopRoot;
    public GameObject waitServerRoot;
    public GameObject paintRoot;
    public GameObject timeTrialRoot;
    ActionHandler actionHandler;

    Canvas canvas;
    Camera camera;
    /// <summary>
    /// Set by Show and cleared by Hide. This public field hides Behaviour.enabled, so assigning it
    /// does not enable or disable the component.
    /// </summary>
    public bool enabled;

    /// <summary>
    /// Callback of the most recent Show* call that set one; the Yes and No handlers invoke it.
    /// </summary>
    System.Action<bool> confirmCallback;
    bool clickToClose = true;

    /// <summary>
    /// Raised at the end of every Hide that ForceKeepOpen does not block.
    /// </summary>
    public static Action OnPopupClosed;

    void Awake()
    {
        Instance = this;
        actionHandler = GetComponent<ActionHandler>();
        // The canvas is searched for in child objects, while the camera must be on this same
        // object.
        canvas = GetComponentInChildren<Canvas>();
        camera = GetComponent<Camera>();

        DontDestroyOnLoad(gameObject);
    }


    public void ConfirmationPopup(string header, string text, System.Action<bool> callback)
    {
        DisableContent();

        plainTextRoot.SetActive(true);
        plainMessage.text = text;
        SetOkButton(ScriptLocalization.Get("YES"), false, null);
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(header);
        confirmCallback = callback;

    }

    /// <summary>
    /// Shows the bare stripe with no buttons or content under the literal header "advertisement",
    /// and leaves confirmCallback as it was.
    /// </summary>
    public void ShowEmpty()
    {
        DisableContent();
        Show("advertisement");
    }

    public void ShowShopPurchase(int price, string reward, string header, string text, Sprite itemIcon, Sprite currencyIcon, System.Action<bool> callback)
    {
        DisableContent();

        shopRoot.SetActive(true);
        ShopPopupContent shopContent = shopRoot.GetComponent<ShopPopupContent>();
        shopContent.SetInfo(text, reward, itemIcon, currencyIcon);
        // The price always shows the hard currency icon; currencyIcon only feeds the content
        // panel.
        SetOkButton(price.ToString(), true, CurrencyManager.Instance.GetCurrencyIcon(CurrencyManager.CurrencyType.HARD));
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(header);
        confirmCallback = callback;

    }

    public void ShowInput(string header, string inputText, System.Action<bool> callback)
    {
        DisableContent();
        inputRoot.SetActive(true);
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        SetOkButton(ScriptLocalization.Get("OK"), false, null);
        Show(header);
        confirmCallback = callback;
    }

    /// <summary>
    /// No button is enabled and the stripe appears without sliding in, so the popup stays until
    /// other code calls Hide.
    /// </summary>
    public void ShowWaitForServer(string header, string text, System.Action<bool> callback = null)
    {
        DisableContent();
        waitServerRoot.SetActive(true);
        WaitForServerPopup waitPopup = waitServerRoot.GetComponent<WaitForServerPopup>();
        waitPopup.text.text = text;
        Show(header, false);
        confirmCallback = callback;
    }

    public void ShowRate(System.Action<bool> callback = null, bool animate = true)
    {
        DisableContent();
        plainTextRoot.SetActive(true);
        plainMessage.text = ScriptLocalization.Get("RATE_CONTENT");
        SetOkButton(ScriptLocalization.Get("RATE"), false, null);
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(ScriptLocalization.Get("RATE_US"), animate);
        confirmCallback = callback;
    }

    /// <summary>
    /// Only the OK button is enabled, so through the buttons the callback can only receive true.
    /// </summary>
    public void ShowPlainText(string header, string text, System.Action<bool> callback = null, bool animate = true)
    {
        DisableContent();
        plainTextRoot.SetActive(true);
        plainMessage.text = text;
        SetOkButton(ScriptLocalization.Get("OK"), false, null);
        Show(header, animate);
        confirmCallback = callback;
    }

    public void ShowPaintPurchase(string text, string carName, int skinID, CarSkinDef skin, CurrencyManager.CurrencyType currency, System.Action<bool> callback)
    {
        DisableContent();
        paintRoot.SetActive(true);
        PaintPopupHelper helper = paintRoot.GetComponent<PaintPopupHelper>();
        helper.SetInfo(text, skin);
        helper.SetCar(carName, skinID);
        // The price comes from skin.price, and the icon from the currency argument.
        SetOkButton(skin.price.ToString(), true, CurrencyManager.Instance.GetCurrencyIcon(currency));
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(ScriptLocalization.Get("CONFIRM_PURCHASE"));
        confirmCallback = callback;
    }

    public void ShowNameChange(string oldName, string newName, int price, System.Action<bool> callback)
    {
        DisableContent();
        plainTextRoot.SetActive(true);

        // Both names are wrapped in green rich-text tags and passed as the {0} and {1} arguments
        // of the localized format.
        string descr = string.Format(ScriptLocalization.Get("NAME_CHANGE_DESCR"), "<color=#00FF00>" + oldName + "</color>", "<color=#00FF00>" + newName + "</color>");
        plainMessage.text = descr;

        // A price of 0 or below shows the localized FREE label without an icon.
        if (price > 0)
        {
            SetOkButton(price.ToString(), true, CurrencyManager.Instance.GetCurrencyIcon(CurrencyManager.CurrencyType.HARD));
        }
        else
        {
            SetOkButton(ScriptLocalization.Get("FREE"), false, null);
        }

        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(ScriptLocalization.Get("CONFIRM_NAME_CHANGE"));
        confirmCallback = callback;
    }

    public void ShowPartPurchase(string text, Sprite upgradeSprite, string carName, int skinID, int price, int unlockXP, System.Action<bool> callback)
    {
        DisableContent();
        partRoot.SetActive(true);
        UpgradePopupHelper helper = partRoot.GetComponent<UpgradePopupHelper>();
        helper.SetInfo(text, upgradeSprite, unlockXP);
        helper.SetCar(carName, skinID);
        SetOkButton(price.ToString(), true, CurrencyManager.Instance.GetCurrencyIcon(CurrencyManager.CurrencyType.HARD));
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(ScriptLocalization.Get("CONFIRM_PURCHASE"));
        confirmCallback = callback;
    }

    public void ShowUpgradePurchase(string text, Sprite upgradeSprite, int price, System.Action<bool> callback)
    {
        DisableContent();
        upgradeRoot.SetActive(true);
        UpgradePopupHelper helper = upgradeRoot.GetComponent<UpgradePopupHelper>();
        helper.SetInfo(text, upgradeSprite, 0);
        // Upgrades are priced in soft currency, unlike part and shop purchases, which use hard
        // currency.
        SetOkButton(price.ToString(), true, CurrencyManager.Instance.GetCurrencyIcon(CurrencyManager.CurrencyType.SOFT));
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(ScriptLocalization.Get("CONFIRM_PURCHASE"));
        confirmCallback = callback;

        int leagueID = LeagueManager.Instance.GetCurrentLeagueID();
        int currentTotalUpgradeCount = CarManager.Instance.GetTotalUpgradeCount(CarManager.Instance.GetSelectedCar().prefabName);
        bool noTutorial = PlayerPrefs.GetInt("skip_tutorial", 0) > 0;

        // On the first upgrade of the starting car, with the tutorial not skipped and not yet
        // confirmed, the Cancel button is hidden so the player can only confirm. The flag is then
        // set to 1, so this happens once per cloud profile.
        if (!noTutorial && CarManager.Instance.GetSelectedCar().prefabName == CarManager.startingCar && currentTotalUpgradeCount == 0
            && CloudPlayerPrefs.Instance.GetInt("TUTORIAL_CONFIRM", 0) == 0)
        {
            MenuTutorialController.Instance.HideTutorial();

            NoButton.gameObject.SetActive(false);
            CloudPlayerPrefs.Instance.SetInt("TUTORIAL_CONFIRM", 1);    //confirm tutorial
        }

    }

    /// <summary>
    /// Only Cancel is enabled, so through the buttons the callback receives false, and the player
    /// name becomes the header.
    /// </summary>
    public void ShowTimeTrial(Highscore score, string playerName, string time, System.Action<bool> callback = null)
    {
        DisableContent();
        timeTrialRoot.SetActive(true);
        TimeTrialPopupHelper helper = timeTrialRoot.GetComponent<TimeTrialPopupHelper>();
        helper.SetInfo(score, time);
        SetCancelButton(ScriptLocalization.Get("CANCEL"));
        Show(playerName);
        confirmCallback = callback;
    }

    public void ShowCurrency(string text, int amount, CurrencyManager.CurrencyType currencyType)
    {
        DisableContent();
        currencyRoot.SetActive(true);
        CurrencyPopupHelper helper = currencyRoot.GetComponent<CurrencyPopupHelper>();
        helper.SetInfo(text, amount.ToString(), currencyType);
        SetOkButton(ScriptLocalization.Get("OK"), false, null);
        Show(ScriptLocalization.Get("PURCHASE_COMPLETED"));

        // The callback is cleared so OK only closes the popup and never reruns an earlier caller's
        // callback.
        confirmCallback = null;
    }

    public void ShowBundle(string text, int coinAmount, int diamondAmount)
    {
        DisableContent();
        bundleRoot.SetActive(true);
        BundlePopupHelper helper = bundleRoot.GetComponent<BundlePopupHelper>();
        helper.SetInfo(text, coinAmount.ToString(), diamondAmount.ToString());
        SetOkButton(ScriptLocalization.Get("OK"), false, null);
        Show(ScriptLocalization.Get("PURCHASE_COMPLETED"));

        confirmCallback = null;
    }

    /// <summary>
    /// Makes the popup visible and places the stripe at x = 0 while keeping its current y.
    /// </summary>
    private void Show(string headerText, bool animate = true)
    {
        enabled = true;

        canvas.enabled = true;
        camera.enabled = true;

        popupHeader.text = headerText;

        // Clearing pending actions cancels a running slide-out from Hide, whose last step would
        // otherwise deactivate the stripe after it has been reopened.
        actionHandler.ClearActions();
        stripe.SetActive(true);

        Vector3 targetPos = new Vector3(0, stripe.GetComponent<RectTransform>().anchoredPosition.y, 0);

        if (animate)
        {
            // When animating, the stripe starts 1500 units to the right and, after 0.1 s, moves to
            // x = 0 over 0.4 s.
            stripe.transform.localPosition = new Vector3(1500, stripe.GetComponent<RectTransform>().anchoredPosition.y, 0);
            actionHandler.Delay(0.1f).MoveTo(stripe, targetPos, 0.4f, Easing.EasingType.SINE_OUT);
        }
        else
        {
            stripe.transform.localPosition = targetPos;
        }


        InputEater.SetActive(true);
        FadeBackground.SetActive(true);
    }

    public void Hide()
    {
        if(ForceKeepOpen) return;

        // The canvas, camera and input blocker are switched off at once, while the stripe slide to
        // x = -1500 and its deactivation run afterwards through the action handler.
        canvas.enabled = false;
        camera.enabled = false;
        InputEater.SetActive(false);
        enabled = false;

        actionHandler.ClearActions();
        actionHandler.MoveTo(stripe, new Vector3(-1500, stripe.GetComponent<RectTransform>().anchoredPosition.y, 0), 0.4f, Easing.EasingType.SINE_OUT)
                    .Func(gameObject,
                        (GameObject go) =>
                        {
                            Debug.Log("popup hide action");
                            stripe.gameObject.SetActive(false);
                        });

        FadeBackground.SetActive(false);

        if (OnPopupClosed != null) { OnPopupClosed(); }
    }

    /// <summary>
    /// Resets to a blank popup so each Show* enables only the parts it needs.
    /// </summary>
    public void DisableContent()
    {
        YesButton.gameObject.SetActive(false);
        NoButton.gameObject.SetActive(false);
        inputRoot.SetActive(false);
        plainTextRoot.SetActive(false);
        upgradeRoot.SetActive(false);
        partRoot.SetActive(false);
        currencyRoot.SetActive(false);
        shopRoot.SetActive(false);
        waitServerRoot.SetActive(false);
        paintRoot.SetActive(false);
        timeTrialRoot.SetActive(false);
        bundleRoot.SetActive(false);
    }

    public void SetOkButton(string text, bool useIcon, Sprite iconSprite)
    {
        YesButton.gameObject.SetActive(true);
        YesButton.GetComponentInChildren<TextMeshProUGUI>().text = text;
        // The icon is shown only when useIcon is true; a null sprite keeps whichever sprite was
        // set before.
        yesIcon.gameObject.SetActive(useIcon);
        if (iconSprite != null && useIcon)
        {
            yesIcon.sprite = iconSprite;
        }
    }

    public void SetCancelButton(string text)
    {
        NoButton.gameObject.SetActive(true);
        NoButton.GetComponentInChildren<TextMeshProUGUI>().text = text;
    }

    public void OnNoButton()
    {
        // Hide runs before the callback, so a callback that opens another popup is not closed by
        // this Hide.
        Hide();
        if (confirmCallback != null)
            confirmCallback(false);
    }

    public void OnYesButton()
    {
        LastInput = inputField.text;
        Hide();
        if (confirmCallback != null)
            confirmCallback(true);
    }

    /// <summary>
    /// Walks every message and marks each unseen one as seen, but only the last unseen message's
    /// fields survive the loop. For example, unseen "coins" followed by unseen "diamonds" marks
    /// both and shows only the diamonds popup.
    /// </summary>
    public void CheckMessages()
    {
        JsonArray messagesArray = EconomyHelper.LatestResponse.GetArray("messages");
        string messageType = string.Empty;
        int coinAmount = 0;
        string source = string.Empty;
        string messageContent = string.Empty;

        CurrencyManager.CurrencyType msgCurrencyType = CurrencyManager.CurrencyType.SOFT;

        foreach (JsonObject item in messagesArray)
        {
            string id = item.GetString("id", string.Empty);
            string seen = (string)CloudPlayerPrefs.Instance.GetString("message" + id, string.Empty);

            if (string.IsNullOrEmpty(seen))
            {
                messageType = item.GetString("type", string.Empty);
                coinAmount = item.GetInt("amount", 0);
                source = item.GetString("source", string.Empty);
                messageContent = item.GetString("message", string.Empty);
                // Reset for each unseen message so that a diamonds type from an earlier message
                // does not carry over.
                msgCurrencyType = CurrencyManager.CurrencyType.SOFT;
                if (messageType == "diamonds")
                {
                    msgCurrencyType = CurrencyManager.CurrencyType.HARD;
                }

                CloudPlayerPrefs.Instance.SetString("message" + id, "seen");
            }
        }

        if (!string.IsNullOrEmpty(messageType))
        {
            if (messageType == "diamonds")
            {
                string text = string.Format(ScriptLocalization.Get("RECEIVED_DIAMONDS"), coinAmount.ToString());
                ShowCurrency(text, coinAmount, msgCurrencyType);
            }
            else if (messageType == "coins")
            {
                string text = string.Format(ScriptLocalization.Get("RECEIVED_COINS"), coinAmount.ToString());
                ShowCurrency(text, coinAmount, msgCurrencyType);
            }
            else if (messageType == "bundlepack1")
            {
                // Bundle amounts come from shared cloud prefs, not from the message, and the
                // description is the coins text with an empty argument.
                int bundleCoinAmount = (int)CloudPlayerPrefs.SharedInstance.GetInt("bundlepack1_coins", 0);
                int bundleDiamondAmount = (int)CloudPlayerPrefs.SharedInstance.GetInt("bundlepack1_diamonds", 0);
                string bundleDescText = string.Format(ScriptLocalization.Get("RECEIVED_COINS"), string.Empty);
                ShowBundle(bundleDescText, bundleCoinAmount, bundleDiamondAmount);
            }
            else if (messageType == "text")
            {
                ShowPlainText(ScriptLocalization.Get("MESSAGE"), messageContent);
            }

        }

        // Saved on every call, even when no message was new.
        CloudPlayerPrefs.Instance.Save();



        // Asks the backend to clear messages on every call; a failure is only logged.
        Backend.Instance.ClearMessages((resp) =>
        {
            if (!resp.success)
            {
                Debug.LogError("Clear messages error");
            }
        }
        );
    }

}
