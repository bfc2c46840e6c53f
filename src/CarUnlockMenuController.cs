/*
 * Drives the car-part unlock panel. UpdateParts records the selected car, shows how many of its
 * five parts are owned and toggles each part button. OnPartButton opens a purchase popup and, once
 * the player confirms and has enough currency, asks the economy backend to unlock the part.
 * UpdateParts has to run first, because OnPartButton looks the car up by the name it stored. After
 * every backend reply the panel refreshes itself. On success it also raises OnPartPurchased, plays
 * a sound and may start level-up rewards.
 */
using System;
using System.Collections.Generic;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CarUnlockMenuController : MonoBehaviour {
    /// <summary>
    /// Raised only after the backend confirms an unlock, with the car's prefab name and the part's
    /// cost.
    /// </summary>
    public static event Action<string, int> OnPartPurchased;

    public TextMeshProUGUI partText;
    public GameObject partRoot;

    public GameObject availableRoot;
    public TextMeshProUGUI availableText;

    public GarageController garage;

    /// <summary>
    /// Set by UpdateParts and read by OnPartButton and by its unlock callback.
    /// </summary>
    string currentCar = string.Empty;

    public List<UnlockButtonHelper> partButtons = new List<UnlockButtonHelper>();

    void Start() {

    }

    void Update() {

    }

    /// <summary>
    /// Shows either the parts panel or the locked message, never both. The message embeds a
    /// green-tagged level string: level 7 gives "&lt;color=green&gt; " + localized LEVEL + " 7
    /// &lt;/color&gt;".
    /// </summary>
    public void SetAvailable(bool available, int requiredLevel) {
        partRoot.SetActive(available);
        availableRoot.SetActive(!available);

        string level = "<color=green> " + ScriptLocalization.Get("LEVEL") + " " + requiredLevel.ToString() + " </color>";
        availableText.text = string.Format(ScriptLocalization.Get("CAR_UNLOCK_LEAGUE"), level);
    }

    public void OnPartButton(GameObject sender) {
        UnlockButtonHelper h = sender.GetComponent<UnlockButtonHelper>();
        var car = CarManager.Instance.FindCar(currentCar);
        var name = ScriptLocalization.Get(car.carDisplayName) + " " + ScriptLocalization.Get(CarManager.Instance.GetPartName(h.partType).ToUpper());

        PopupController.Instance.ShowPartPurchase(name, h.icon.sprite, car.prefabName, car.GetSelectedSkinIndex(), h.cost, car.unlockXp, delegate (bool ok) {
            if(ok) {
                // Currency is checked only after the player confirms, so a declined popup calls
                // nothing. A shortfall shows an error instead of calling the backend.
                if(CurrencyManager.Instance.CanPurchase(h.currencyType, h.cost)) {
                    int parti = (int)h.partType;

                    EconomyHelper.Unlock(currentCar, parti, delegate (Backend.JsonResponse result) {
                        // Refreshed before success is checked, so the buttons match the server
                        // state whether the unlock worked or failed.
                        UpdateParts(currentCar);

                        if(!result.success) {
                            PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_GENERIC"), null, true);
                            Debug.LogError(result.json.ToString());
                        } else {
                            if(OnPartPurchased != null) {  //stats
                                OnPartPurchased(car.prefabName, h.cost);
                            }

                            SoundManager.Instance.PlaySound("PURCHASE");

                            // When the experience manager reports a gained level after this
                            // purchase, the rewards sequence starts.
                            if(ExperienceManager.Instance.GetExperienceLevel().gainedLevel) {
                                MenuStateController.Instance.rewardsController.StartRewards();
                            }
                        }
                    });
                } else {
                    PopupController.Instance.ShowPlainText(ScriptLocalization.Get("ERROR"), ScriptLocalization.Get("ERROR_CURRENCY"), null, true);
                }
            }
        });
    }

    public void UpdateParts(string carName) {
        currentCar = carName;
        var list = CarManager.Instance.GetCarParts(currentCar);
        string partCount = list.Count + "/5 ";
        partText.text = string.Format(ScriptLocalization.Get("PARTS_GAINED"), partCount);

        // With all five parts owned, the text reads "5/5 " and the garage car selector is
        // refreshed for the current car.
        if(list.Count >= 5) {
            garage.carSelector.UpdateCurrent();
        }

        // A button is marked owned when its part type appears in the car's part list. Every button
        // also receives the car's unlock price.
        for(int i = 0; i < partButtons.Count; i++) {
            var has = false;
            for(int j = 0; j < list.Count; j++) {
                if(partButtons[i].partType == list[j]) {
                    has = true;
                    break;
                }
            }

            partButtons[i].Set(has, CarManager.Instance.FindCar(carName).unlockPartPrice);
        }
    }
}
