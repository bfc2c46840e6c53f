using System;
using System.Collections.Generic;
using System.Linq;
using Servers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static TestWorld;

/// <summary>The garage, upgrades, paint, car unlocks and the shop (gaps/jobs.md 12-16), each from its screen's button.</summary>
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

            selector.OnNextButton(); // 3.Buggy: no parts
            Assert.Equal("2.Datsun", (string)CloudPlayerPrefs.Instance.GetString("selected_car"));
            selector.OnPreviousButton();
            selector.OnPreviousButton(); // 1.Mini: all five parts
            Assert.Equal("1.Mini", (string)CloudPlayerPrefs.Instance.GetString("selected_car"));

            menu.OpenMenu(MenuState.MAINMENU);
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
            menu.garage.GetComponent<GarageController>().OpenUpgrade();
            EngineLoop.RunFrames(30);
            var upgrades = menu.upgrade.GetComponent<UpgradeMenuController>();
            var offroad = upgrades.upgradeItems[(int)CarUpgradeManager.UpgradeType.OFFROAD];
            Assert.Equal(200, offroad.priceController.GetPrice()); // the 5th slot's price of the 2nd car

            upgrades.OnBuyUpgrade(offroad.gameObject);
            PopupController.Instance.OnYesButton();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["2.Datsun"].Upgrades[4] == 1, 5));
            Assert.True(EngineLoop.RunUntil(() => offroad.priceController.GetPrice() == 400, 5));
            Assert.Equal(800, player.Coins);
            Assert.Equal("UPGRADE_COUNT: 1/25", upgrades.upgradeCount.text);

            upgrades.OnBuyUpgrade(upgrades.upgradeItems[0].gameObject); // speed: 1000 coins
            PopupController.Instance.OnYesButton();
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
            menu.garage.GetComponent<GarageController>().OpenPaint();
            EngineLoop.RunFrames(30);
            var paint = menu.paint.GetComponent<CarPaintController>();
            var skins = paint.commonRoot.GetComponentsInChildren<SkinItemController>().Concat(paint.rareRoot.GetComponentsInChildren<SkinItemController>()).ToArray();
            Assert.Equal(new[] { "default", "red", "gold" }, skins.Select(k => k.paintName));
            Assert.Equal(new[] { 0, 500, 20 }, skins.Select(k => k.price));

            paint.OnSkinButton(skins[1]);
            paint.OnSelectButton();
            PopupController.Instance.OnYesButton();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["2.Datsun"].Skins.Contains("red"), 5));
            Assert.Equal((500, 20), (player.Coins, player.Diamonds));
            EngineLoop.RunFrames(5);
            paint.OnSelectButton(); // owned now: selected without a popup
            Assert.Equal(1, (int)CloudPlayerPrefs.Instance.GetInt("selected_skin2.Datsun"));

            paint.OnSkinButton(skins[2]);
            paint.OnSelectButton();
            PopupController.Instance.OnYesButton();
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
            garage.carSelector.OnNextButton(); // 3.Buggy, from level 3
            Assert.False(unlock.partRoot.activeSelf);
            Assert.True(unlock.availableRoot.activeSelf);

            player.Xp = 500; // level 3, 100 XP short of 4
            Refresh();
            garage.carSelector.OnPreviousButton();
            garage.carSelector.OnNextButton();
            Assert.True(unlock.partRoot.activeSelf);
            var exhaust = unlock.partButtons[(int)CarManager.CarPart.EXHAUST];
            unlock.OnPartButton(exhaust.gameObject);
            PopupController.Instance.OnYesButton();
            Assert.True(EngineLoop.RunUntil(() => player.Cars["3.Buggy"].Parts[2], 5));
            Assert.Equal(500 - exhaust.cost, player.Diamonds);
            Assert.True(EngineLoop.RunUntil(() => !exhaust.GetComponent<Button>().interactable, 5));
            Assert.StartsWith(string.Format(I2.Loc.ScriptLocalization.Get("PARTS_GAINED"), "1/5 "), unlock.partText.text);
            Assert.Equal("2.Datsun", (string)CloudPlayerPrefs.Instance.GetString("selected_car"));
            Assert.Equal(MenuState.EMPTY, menu.GetMenuState()); // the part's XP gave a level: the rewards start
        }
    }

    [Fact]
    public void TheShopConvertsDiamondsToCoinsAndKeysAndRefusesWhatTheyDoNotCover()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = Me(backend);
            var menu = OpenShop();
            var coins = Item(menu, "coinConversion");
            Assert.Equal("10", coins.priceText.text);

            coins.TryPurchase();
            PopupController.Instance.OnYesButton();
            Assert.True(EngineLoop.RunUntil(() => CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.SOFT) == 2000, 5));
            Assert.Equal(10, player.Diamonds);

            int keys = EconomyHelper.GetChestBoost().getValue();
            Item(menu, "keyConversion").TryPurchase();
            PopupController.Instance.OnYesButton();
            Assert.True(EngineLoop.RunUntil(() => EconomyHelper.GetChestBoost().getValue() == keys + 1, 5));
            Assert.Equal(5, player.Diamonds);

            Item(menu, "keyConversionTimed").TryPurchase(); // 50 diamonds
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
                diamonds.TryPurchase(); // the store answers: not paid
                EngineLoop.RunFrames(5);
                Assert.Equal(new[] { false }, results);

                // Paid in the store with a receipt the backend would take: the game's own receipt check refuses it.
                string receipt = "{\"Store\":\"GooglePlay\",\"TransactionID\":\"t1\",\"Payload\":\"{\\\"json\\\":\\\"{}\\\",\\\"signature\\\":\\\"\\\"}\"}";
                backend.ValidReceipts.Add(receipt);
                UnityEngine.Purchasing.UnityPurchasing.TestPayNextPurchase(receipt);
                diamonds.TryPurchase();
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
                shop.OnFreeVideoCompleted(); // what the ad plug-in calls when a video was watched
                Assert.True(EngineLoop.RunUntil(() => player.Diamonds == 20 + 8 * i, 5));
            }
            EngineLoop.RunFrames(5);
            Assert.False(shop.openRoot.activeSelf);
            Assert.True(shop.closedRoot.activeSelf);
            shop.OnFreeVideoCompleted();
            EngineLoop.RunFrames(30);
            Assert.Equal(44, player.Diamonds);
        }
    }

    static MenuStateController Garage()
    {
        var menu = MainMenu();
        menu.OpenMenu(MenuState.GARAGE);
        EngineLoop.RunFrames(30);
        return menu;
    }

    static MenuStateController OpenShop()
    {
        var menu = MainMenu();
        menu.topBar.GetComponent<MenuHeaderController>().OnHardCurrency();
        EngineLoop.RunFrames(30);
        Assert.Equal(MenuState.SHOP, menu.GetMenuState());
        return menu;
    }

    static InappItemHelper Item(MenuStateController menu, string id)
    {
        return menu.shop.GetComponentsInChildren<InappItemHelper>().Single(i => i.itemId == id);
    }
}
