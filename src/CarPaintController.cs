/*
 * Paint menu for the selected car. It builds one button per skin, filed under a common or a rare
 * root, and keeps one previewed skin that every handler shares. UpdateButtons re-derives each
 * button's locked, selected and preview flags and the select button from stored unlock state, so
 * it runs after every change. The select button either equips an unlocked skin or opens a purchase
 * flow, and cloud prefs are saved when the menu closes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CarPaintController : BaseMenuController
{
    public GameObject PaintItemPrefab;
    public Transform commonRoot;
    public Transform rareRoot;
    public SelectionButton selectionButton;
    public TextMeshProUGUI carName;
    public TextMeshProUGUI skinName;
    public CarSelectorSwap carSelector;

    /// <summary>
    /// Raised with the skin's unique ID and price after a successful purchase.
    /// </summary>
    public static Action<string, int> OnSkinPurchased;

    StoredCar car;
    List<SkinItemController> skinButtons = new List<SkinItemController>();
    SkinItemController preview;
    
    void OnEnable()
    {
        // A chest opened elsewhere may have changed the skin; the flag is consumed and the 3D
        // preview is refreshed.
        if (ChestOpenController.chestOpened)
        {
            ChestOpenController.chestOpened = false;
            carSelector.UpdateSkin();
        }
        car = CarManager.Instance.GetSelectedCar();
        carName.text = I2.Loc.ScriptLocalization.Get(car.carDisplayName);
        skinName.text = car.GetSelectedSkin().friendlyName;
        SetSkinButtons();
    }

    public void OnDisable()
    {
        CloudPlayerPrefs.Instance.Save();
    }

    public void SetSkinButtons()
    {
        // Old buttons are removed first, so re-enabling the menu does not duplicate them.
        Clear();
        for (int i = 0; i < car.Skins.Count; i++)
        {
            var skin = Instantiate(PaintItemPrefab).GetComponent<SkinItemController>();
            var s = car.Skins[i];
            // Links the skin to its car, which its price getter needs.
            s.car = car;
            // FREE and COMMON go under commonRoot; RARE and LEGENDARY go under rareRoot.
            if (s.category == CarSkinDef.SkinCategory.COMMON || s.category == CarSkinDef.SkinCategory.FREE)
            {
                skin.transform.SetParent(commonRoot, false);
            }
            else
            {
                skin.transform.SetParent(rareRoot, false);
            }
            skin.gameObject.SetActive(true);
            // The button's skinID is the list index i, and every later GetSkin(skinID) lookup
            // relies on it.
            skin.InitSkin(s.friendlyName, s.price, i, s.baseColor, s.patternSprite, s.patternColor);

            skin.GetComponentInChildren<ButtonHelper>().UpdateColors();
            skinButtons.Add(skin);
           
            // The equipped skin's button becomes the preview; if none matches, the first button is
            // used, and an empty skin list makes that index throw.
            if (i == car.GetSelectedSkinIndex())
            {
                preview = skin;
            }
            // The lambda captures this iteration's button, so each click reports its own item.
            skin.GetComponent<Button>().onClick.AddListener(() =>
            {
                OnSkinButton(skin);
            });
        }
        if (preview == null)
        {
            preview = skinButtons[0];
        }
        UpdateButtons();
    }

    /// <summary>
    /// Changes only the shown name and 3D model, not the stored selection.
    /// </summary>
    public void SetCarPaint(int skinID)
    {
        skinName.text = car.GetSkin(skinID).friendlyName;
        carSelector.UpdateSkin(car.GetSkin(skinID));
    }

    public void SelectCarSkin(int skinID)
    {
        car.SetSkin(skinID);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        for (int i = 0; i < skinButtons.Count; i++)
        {
            bool locked = !CarManager.Instance.IsSkinUnlocked(car, car.GetSkin(skinButtons[i].skinID).uniqueID);
            bool isSelected = car.GetSelectedSkinIndex() == skinButtons[i].skinID;

            bool isPreview = preview == skinButtons[i];
            skinButtons[i].UpdateSkin(locked, isSelected, isPreview);
        }
        bool _locked = !CarManager.Instance.IsSkinUnlocked(car, car.GetSkin(preview.skinID).uniqueID);
        bool _isSelected = car.GetSelectedSkinIndex() == preview.skinID;
        // Only RARE marks the select button as hard currency; LEGENDARY does not.
        bool hard = car.GetSkin(preview.skinID).category == CarSkinDef.SkinCategory.RARE;

        selectionButton.Set(!_locked, _isSelected, hard, preview.price);
    }

    public void OnSkinButton(SkinItemController skinItem)
    {
        preview = skinItem;
        UpdateButtons();
        SetCarPaint(preview.skinID);
    }

    public void OnSelectButton()
    {
        bool locked = !CarManager.Instance.IsSkinUnlocked(car, car.GetSkin(preview.skinID).uniqueID);
        // A locked skin goes through a popup confirmation, then a funds check, then a backend
        // purchase; an unlocked skin is simply equipped.
        if (locked)
        {
            CurrencyManager.CurrencyType currency = CurrencyManager.CurrencyType.SOFT;
            // RARE skins cost hard currency, and every other category costs soft currency.
            if(car.GetSkin(preview.skinID).category == CarSkinDef.SkinCategory.RARE)
            {
                currency = CurrencyManager.CurrencyType.HARD;
            }
            PopupController.Instance.ShowPaintPurchase(preview.paintName, car.prefabName, preview.skinID, car.GetSkin(preview.skinID), currency, (ok) =>
            {
                if (ok)
                {
                    if (CurrencyManager.Instance.CanPurchase(currency, preview.price))
                    {
                        EconomyHelper.Skin(car.prefabName, car.GetSkin(preview.skinID).uniqueID, result =>
                        {
                            if (result.success)
                            {
                                SoundManager.Instance.PlaySound("PAINT");
                                if (OnSkinPurchased != null) {
                                    OnSkinPurchased(car.GetSkin(preview.skinID).uniqueID, preview.price);
                                }
                                Debug.Log("purchased succesfully");
                                // A purchase unlocks the skin but does not equip it; the refresh
                                // only updates the lock state.
                                UpdateButtons();
                            }
                            else
                            {
                                PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("ERROR"), I2.Loc.ScriptLocalization.Get("ERROR_GENERIC"));
                                Debug.LogError(result.json.ToString());
                            }
                        });
                    }
                    else
                    {
                        PopupController.Instance.ShowPlainText(I2.Loc.ScriptLocalization.Get("ERROR"), I2.Loc.ScriptLocalization.Get("ERROR_CURRENCY"));
                    }
                }
            });
        }
        else
        {
            SelectCarSkin(preview.skinID);
        }
    }

    void Clear()
    {
        // Children are collected first and destroyed afterwards rather than destroyed while the
        // transforms are being enumerated.
        var list = new List<GameObject>();
        foreach (Transform t in commonRoot)
        {
            list.Add(t.gameObject);
        }
        foreach (Transform t in rareRoot)
        {
            list.Add(t.gameObject);
        }
        foreach (var g in list)
        {
            GameObject.Destroy(g);
        }
        skinButtons.Clear();
    }
}
