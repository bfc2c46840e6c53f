/*
 * Sets up Unity IAP with the product list from the inspector, then handles purchases. The store
 * delivers each purchase to ProcessPurchase, which validates its receipt locally and forwards it
 * to the economy backend. The purchase is confirmed with the store only after the backend reports
 * success. The IStoreListener callbacks set the controller and IsInitialized, so GetProduct and
 * TryPurchase depend on initialization having finished. OnPurchase reports both backend-granted
 * purchases and store failures. Reward and price amounts come from shared cloud prefs keyed by
 * product id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;

public class InappHelper : MonoBehaviour, IStoreListener {
    public static InappHelper Instance;

    [Serializable]
    public class InappItem {
        public string name;
        public ProductType producType;
        public string googlePlayId;
        public string windowsPhoneId;
    }

    /// <summary>
    /// Null until OnInitialized runs. TryPurchase needs it to be set.
    /// </summary>
    private IStoreController controller;

    /// <summary>
    /// The bool is true after backend success in ProcessPurchase and false from OnPurchaseFailed.
    /// </summary>
    public static event Action<Product, bool> OnPurchase;

    public List<InappItem> inappList = new List<InappItem>();

    public bool IsInitialized { get; private set; }

    private void Awake() {
        if(Instance == null) {
            Instance = this;
            InitIAP();
        }
    }

    void InitIAP() {
        Debug.Log("InitIAP");

        ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

        // Each item maps one product name to its Google Play id and its Windows store id.
        foreach(var item in inappList) {
            builder.AddProduct(item.name, item.producType, new IDs {
                { item.googlePlayId, GooglePlay.Name },
                { item.windowsPhoneId, WinRT.Name }
            });
        }

        UnityPurchasing.Initialize(this, builder);
    }

    public Product GetProduct(string id) {
        if(controller == null) {
            Debug.LogError("InappHelper controller is null");
            return null;
        }

        return controller.products.WithID(id);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions) {
        this.controller = controller;
        IsInitialized = true;
    }

    public void OnInitializeFailed(InitializationFailureReason error) {
        Debug.LogError("Unity IAP init failed: " + error);
    }

    /// <summary>
    /// Always returns Pending, so the transaction stays open until ConfirmPendingPurchase runs in
    /// the backend success callback. A failed validation, a backend error or an exception leaves
    /// the transaction unconfirmed.
    /// </summary>
    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e) {
        try {
            if(ValidatePurchase(e.purchasedProduct)) {
                EconomyHelper.Inapp(e.purchasedProduct.definition.id, e.purchasedProduct.receipt, delegate (Backend.JsonResponse result) {
                    if(result.success) {
                        SoundManager.Instance.PlaySound("PURCHASE");

                        if(OnPurchase != null) {
                            OnPurchase(e.purchasedProduct, true);
                        }

                        // Confirm the pending purchase.
                        controller.ConfirmPendingPurchase(e.purchasedProduct);
                    }
                });
            } else {
                Debug.Log("Not giving reward for invalid purchase.");
            }
        } catch(System.Exception ex) {
            Debug.LogError("ProcessPurchase exception: " + ex.Message);
        }

        return PurchaseProcessingResult.Pending;
    }

    /// <summary>
    /// Valid only when one of the decoded receipts names the purchased product's id. A receipt that
    /// fails to parse or verify throws IAPSecurityException, which is logged, reported to analytics
    /// and treated as invalid.
    /// </summary>
    bool ValidatePurchase(Product product) {
        var isValid = false;
        var validator = new CrossPlatformValidator(GooglePlayTangle.Data(), AppleTangle.Data(), Application.bundleIdentifier);
        try {
            // On Google Play, result has a single product ID.
            // On Apple stores, receipts contain multiple products.
            IPurchaseReceipt[] result = validator.Validate(product.receipt);
            foreach(var productReceipt in result) {
                if(productReceipt.productID == product.definition.id) {
                    isValid = true;
                    break;
                } else {
                    Debug.LogError("Trying to validate purchase for " + product.definition.id + " with receipt from " + productReceipt.productID);
                }
            }
        } catch(IAPSecurityException ex) {
            AnalyticsManager.Instance.SendEvent("IAP:InvalidReceipt");
            Debug.LogError("Invalid receipt");
            Debug.LogError(ex.Message);
            isValid = false;
        }

        return isValid;
    }

    public void OnPurchaseFailed(Product item, PurchaseFailureReason r) {
        Debug.LogError("Purchase failed: " + r);
        if(OnPurchase != null) {
            OnPurchase(item, false);
        }
    }

    public void TryPurchase(string id) {
        controller.InitiatePurchase(id);
    }

    /// <summary>
    /// Reads "&lt;id&gt;_reward" from shared cloud prefs, falling back to defaultVal. For example,
    /// id "gems_small" reads "gems_small_reward".
    /// </summary>
    public int GetReward(string id, int defaultVal) {
        return (int)CloudPlayerPrefs.SharedInstance.GetInt(id + "_reward", defaultVal);
    }

    /// <summary>
    /// Same lookup with the "_price" suffix. The default is 0 unless given.
    /// </summary>
    public int GetPrice(string id, int defaultVal = 0) {
        return (int)CloudPlayerPrefs.SharedInstance.GetInt(id + "_price", defaultVal);
    }
}
