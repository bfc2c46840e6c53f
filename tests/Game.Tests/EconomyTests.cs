using System;
using System.Collections.Generic;
using System.Linq;
using Servers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestWorld;

/// <summary>The garage, upgrades, paint, car unlocks and the shop, each from its screen's button.</summary>
public class EconomyTests
{
    [Fact]
    public void GarageSelectsOnlyACarWithAllPartsAndClosingUploadsIt()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            player.Cars["1.Mini"].Parts = new[] { true, true, true, true, true };
            Refresh();
            var menu = Garage();
            var selector = menu.garage.GetComponent<GarageController>().carSelector;

            Tap(selector, "OnNextButton"); // 3.Buggy: no parts
            Assert.Equal("2.Datsun", (string)CloudPlayerPrefs.Instance.GetString("selected_car"));
            Tap(selector, "OnPreviousButton");
            Tap(selector, "OnPreviousButton"); // 1.Mini: all five parts
            Assert.Equal("1.Mini", (string)CloudPlayerPrefs.Instance.GetString("selected_car"));

            Open(menu.topBarWindow, "Back", MenuState.MAINMENU);
            Assert.True(EngineLoop.RunUntil(() => (string)player.Profile["car"] == "1.Mini", 5));
            Assert.Equal(2, (int)player.Profile["unlockedCarCount"]);
        }
    }

    [Fact]
    public void AnUpgradeIsBoughtAtItsPriceAndOneTooDearIsRefusedBeforeAnyRequest()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            var menu = Garage();
            Open(menu.garage, "OpenUpgrade", MenuState.UPGRADE);
            var upgrades = menu.upgrade.GetComponent<UpgradeMenuController>();
            var offroad = upgrades.upgradeItems[(int)CarUpgradeManager.UpgradeType.OFFROAD];
            Assert.Equal(200, offroad.priceController.GetPrice()); // the 5th slot's price of the 2nd car

            Tap(offroad.normalButton.GetComponent<Button>());
            Yes();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["2.Datsun"].Upgrades[4] == 1, 5));
            Assert.True(EngineLoop.RunUntil(() => offroad.priceController.GetPrice() == 400, 5));
            Assert.Equal(800, player.Coins);
            Assert.Equal("UPGRADE_COUNT: 1/25", upgrades.upgradeCount.text);

            Tap(upgrades.upgradeItems[0].normalButton.GetComponent<Button>()); // speed: 1000 coins
            Yes();
            Assert.Equal(I2.Loc.ScriptLocalization.Get("ERROR_CURRENCY"), PopupController.Instance.plainMessage.text);
            EngineLoop.RunFrames(30);
            Assert.Equal(0, player.Cars["2.Datsun"].Upgrades[0]);
            Assert.Equal(800, player.Coins);
        }
    }

    [Fact]
    public void PaintSelectsAnOwnedSkinAndBuysALockedOneWithCoinsOrARareOneWithDiamonds()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            var menu = Garage();
            Open(menu.garage, "OpenPaint", MenuState.PAINT);
            var paint = menu.paint.GetComponent<CarPaintController>();
            var skins = paint.commonRoot.GetComponentsInChildren<SkinItemController>().Concat(paint.rareRoot.GetComponentsInChildren<SkinItemController>()).ToArray();
            Assert.Equal(new[] { "default", "red", "gold" }, skins.Select(k => k.paintName));
            Assert.Equal(new[] { 0, 500, 20 }, skins.Select(k => k.price));

            var select = paint.selectionButton.GetComponent<Button>();
            Tap(skins[1].GetComponent<Button>());
            Tap(select);
            Yes();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["2.Datsun"].Skins.Contains("red"), 5));
            Assert.Equal((500, 20), (player.Coins, player.Diamonds));
            Until(() => paint.selectionButton.text.text == I2.Loc.ScriptLocalization.Get("EQUIP")); // the answer has come back
            Tap(select); // owned now: selected without a popup
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("selected_skin2.Datsun"));

            Tap(skins[2].GetComponent<Button>());
            Tap(select);
            Yes();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["2.Datsun"].Skins.Contains("gold"), 5));
            Assert.Equal((500, 0), (player.Coins, player.Diamonds));
        }
    }

    [Fact]
    public void CarPartsAreOfferedFromTheCarsLevelAndBoughtWithDiamonds()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            player.Diamonds = 500;
            Refresh();
            var menu = Garage();
            var garage = menu.garage.GetComponent<GarageController>();
            var unlock = garage.unlockRoot.GetComponent<CarUnlockMenuController>();
            Tap(garage.carSelector, "OnNextButton"); // 3.Buggy, from level 3
            Assert.False(unlock.partRoot.activeSelf);
            Assert.DoesNotContain(unlock.partButtons, b => b.gameObject.activeInHierarchy);
            Assert.True(unlock.availableRoot.activeSelf);

            player.Xp = 500; // level 3, 100 XP short of 4
            Refresh();
            Tap(garage.carSelector, "OnPreviousButton");
            Tap(garage.carSelector, "OnNextButton");
            Assert.True(unlock.partRoot.activeSelf);
            var exhaust = unlock.partButtons[(int)CarManager.CarPart.EXHAUST];
            Tap(exhaust.GetComponent<Button>());
            Yes();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["3.Buggy"].Parts[2], 5));
            Assert.Equal(500 - exhaust.cost, player.Diamonds);
            Assert.True(EngineLoop.RunUntil(() => !exhaust.GetComponent<Button>().interactable, 5));
            Assert.StartsWith(string.Format(I2.Loc.ScriptLocalization.Get("PARTS_GAINED"), "1/5 "), unlock.partText.text);
            Assert.Equal("2.Datsun", (string)CloudPlayerPrefs.Instance.GetString("selected_car"));
            Assert.Equal(MenuState.EMPTY, menu.GetMenuState()); // the part's XP gave a level: the rewards start
        }
    }

    [Fact]
    public void TheShopOpensOnItsTabsPagesConvertsDiamondsToCoinsAndKeysAndRefusesWhatTheyDoNotCover()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            // The bottom bar's shop opens on the recommended page; the coins tab turns to the coins' page.
            var menu = MainMenu();
            Open(menu.bottomBar, "SHOP", MenuState.SHOP);
            var pages = menu.shop.GetComponentInChildren<ScrollSnap>();
            Assert.Equal(0, pages.GetTargetPage());
            Tap(menu.shop.GetComponentInChildren<ShopTabController>(), "COINS");
            EngineLoop.RunFrames(60);
            Assert.Equal(1, pages.GetTargetPage());
            Assert.Equal(1 / 3f, pages.GetComponent<ScrollRect>().horizontalNormalizedPosition, 3);

            var coins = Item(menu, "coinConversion");
            Assert.Equal("10", coins.priceText.text);
            var conversions = new List<int>();
            Action<int, int> onConversion = (price, reward) => conversions.Add(price);
            InappItemHelper.OnCoinConversion += onConversion;
            Tap(coins.GetComponent<Button>());
            Yes();
            Assert.True(EngineLoop.RunUntil(() => CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.SOFT) == 2000, 5));
            Assert.Equal(10, player.Diamonds);
            Assert.Equal(new[] { 10 }, conversions);  // the conversion event, for analytics, on success
            InappItemHelper.OnCoinConversion -= onConversion;

            int keys = EconomyHelper.GetChestBoost().getValue();
            Tap(Item(menu, "keyConversion").GetComponent<Button>());
            Yes();
            Assert.True(EngineLoop.RunUntil(() => EconomyHelper.GetChestBoost().getValue() == keys + 1, 5));
            Assert.Equal(5, player.Diamonds);

            Tap(Item(menu, "keyConversionTimed").GetComponent<Button>()); // 50 diamonds
            Assert.Equal(I2.Loc.ScriptLocalization.Get("ERROR_CURRENCY"), PopupController.Instance.plainMessage.text);
            EngineLoop.RunFrames(30);
            Assert.Equal(5, player.Diamonds);
            Assert.False(EconomyHelper.GetChestBoost().infiniteValue);
        }
    }

    [Fact]
    public void ARealMoneyPurchaseGivesNothingUnpaidNorWithAReceiptTheGameCannotValidate()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            var menu = OpenShop();
            var diamonds = Item(menu, "diamonds1");
            Assert.True(EngineLoop.RunUntil(() => diamonds.GetComponent<Button>().interactable, 5));
            var results = new List<bool>();
            Action<UnityEngine.Purchasing.Product, bool> onPurchase = (p, ok) => results.Add(ok);
            InappHelper.OnPurchase += onPurchase;
            try
            {
                Tap(diamonds.GetComponent<Button>()); // the store answers: not paid
                EngineLoop.RunFrames(5);
                Assert.Equal(new[] { false }, results);

                // Paid in the store with a receipt the backend would take: the game's own receipt check refuses it.
                string receipt = "{\"Store\":\"GooglePlay\",\"TransactionID\":\"t1\",\"Payload\":\"{\\\"json\\\":\\\"{}\\\",\\\"signature\\\":\\\"\\\"}\"}";
                backend.ValidReceipts.Add(receipt);
                UnityEngine.Purchasing.UnityPurchasing.TestPayNextPurchase(receipt);
                Tap(diamonds.GetComponent<Button>());
                EngineLoop.RunFrames(60);
                Assert.Equal(new[] { false }, results);
                Assert.Equal(20, player.Diamonds);
                Assert.Empty(player.Purchases);
            }
            finally { InappHelper.OnPurchase -= onPurchase; }
        }
    }

    [Fact]
    public void TheFreeDiamondsVideoPaysUntilTheDaysVideosAreUsed()
    {
        // The makers publish a config with another reward: the shop shows it and the backend pays it.
        var server = new BackendServer();
        Publish(server, config => config.SetInt("videoReward", 8));
        server.Start();
        using (var backend = TestWorld.StartLoggedIn(server))
        {
            Player player = Me(backend);
            var shop = OpenShop().shop.GetComponent<ShopMenuController>();
            Assert.True(shop.openRoot.activeSelf);
            Assert.Equal("8", shop.rewardLabel.text);

            for (int i = 1; i <= 3; i++)
            {
                Tap(shop.openRoot, "OnFreeVideoCompleted"); // the video, watched
                Assert.True(EngineLoop.RunUntil(() => player.Diamonds == 20 + 8 * i, 5));
            }
            Until(() => !shop.openRoot.activeSelf); // the third answer has come back
            Assert.True(shop.closedRoot.activeSelf);
            shop.OnFreeVideoCompleted(); // a late video's callback
            EngineLoop.RunFrames(30);
            Assert.Equal(44, player.Diamonds);
        }
    }

    static MenuStateController Garage()
    {
        var menu = MainMenu();
        Open(menu.mainMenu, "OnGarageButton", MenuState.GARAGE);
        return menu;
    }

    /// <summary>The header's diamonds: the shop on the diamonds' page.</summary>
    static MenuStateController OpenShop()
    {
        var menu = MainMenu();
        Open(menu.topBar, "OnHardCurrency", MenuState.SHOP);
        Assert.Equal(2, menu.shop.GetComponentInChildren<ScrollSnap>().GetTargetPage());
        return menu;
    }

    static InappItemHelper Item(MenuStateController menu, string id)
    {
        return menu.shop.GetComponentsInChildren<InappItemHelper>().Single(i => i.itemId == id);
    }
}
