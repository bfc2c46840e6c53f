using System;
using System.Collections.Generic;
using System.Linq;
using Servers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Chests, the post-race rewards, messages and news, the remote config and ChestTester.</summary>
public class RewardsTests
{
    [Fact]
    public void AfterARaceTheChestIsUpgradedWithAKeyAndShowsWhatTheClaimGave()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = TestWorld.Me(backend);
            var chest = StartRewards(player, new Chest { Source = "matchmaking", Placement = 0 });
            var unlock = chest.upgradeRoot.GetComponent<ChestUnlockController>();
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 5));
            Assert.False(chest.duplicateRoot.activeSelf); // Convert shows for a duplicate item only
            Assert.Equal("1/3", unlock.keyCount.text);
            Assert.True(unlock.unlockButton.activeSelf);
            Assert.True(unlock.videoButton.activeSelf);
            TestWorld.Tap(chest.upgradeRoot, "OnUpgradeChest");
            var shown = TapThrough(chest);

            Assert.Equal(0, EconomyHelper.GetChestBoost().getValue());
            Assert.Empty(player.Chests);
            // A gold chest, upgraded: coins and diamonds, a skin of the player's car, two parts of the car the level allows.
            Assert.Equal(new[] { ChestItemType.GOLD, ChestItemType.PREMIUM, ChestItemType.SKIN, ChestItemType.PART, ChestItemType.PART },
                chest.chestHelper.Chest.chestItems.Select(i => i.type));
            // From a start of 1000 coins and 20 diamonds, the gold chest's 400 and 4 make 1400 and
            // 24.
            Assert.Equal((1400, 24), (player.Coins, player.Diamonds));
            Assert.Equal("400", shown[0]);
            Assert.Equal("4", shown[1]);
            Assert.Equal("2.Datsun skin: " + player.Cars["2.Datsun"].Skins.Single(), shown[2]);
            Assert.All(shown.Skip(3), s => Assert.StartsWith("1.Mini ", s));
            Assert.Equal(2, player.Cars["1.Mini"].Parts.Count(p => p));
            Assert.True(EngineLoop.RunUntil(BackInTheMenu, 5));
        }
    }

    [Fact]
    public void WithoutKeysTheUpgradeIsRefusedAVideoPaysForItUntilTheVideosAreUsed()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = TestWorld.Me(backend);
            // Zero of three keys, with the refill clock started now, so no key comes back during
            // the test.
            player.Keys = new Interval(0, 3, 4 * 3600, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            CloudPlayerPrefs.Instance.SetInt("chestVideoCount", 1); // one video left, none coming back soon
            // A video timestamp of now keeps the one remaining video from refilling.
            CloudPlayerPrefs.Instance.SetInt("lastVideoTimeStamp", Utils.TimestampInt());
            var chest = StartRewards(player, new Chest { Source = "matchmaking", Placement = 1 }, new Chest { Source = "career_sack", Placement = 1 });
            var unlock = chest.upgradeRoot.GetComponent<ChestUnlockController>();
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 5));
            Assert.Equal(ChestType.SILVER, chest.chestHelper.Chest.type);
            Assert.False(unlock.unlockButton.activeSelf);
            Assert.True(unlock.videoButton.activeSelf);
            chest.OnUpgradeChest(); // its button hidden, and with no key it does nothing
            EngineLoop.RunFrames(30);
            Assert.True(chest.upgradeRoot.activeInHierarchy);
            // Both chests are still pending, so the refused upgrade claimed nothing.
            Assert.Equal(2, player.Chests.Count);

            TestWorld.Tap(chest.upgradeRoot, "OnVideoCompleted"); // the video, watched
            TapThrough(chest);
            // The silver chest gives 300 and 3: 1000 + 300 and 20 + 3.
            Assert.Equal((1300, 23), (player.Coins, player.Diamonds)); // a silver chest, upgraded
            Assert.Equal(0, (int)CloudPlayerPrefs.Instance.GetInt("chestVideoCount", -1));

            // With no keys and no videos left, the career chest offers only Cancel.
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy && chest.chestHelper.Chest.chestSource == "career_sack", 10));
            Assert.False(unlock.unlockButton.activeSelf);
            Assert.False(unlock.videoButton.activeSelf);
            Assert.True(unlock.cancelButton.activeSelf);
            TestWorld.Tap(chest.upgradeRoot, "OnCancelChest");
            TapThrough(chest);
            // Cancelling still claims the plain chest and removes it.
            Assert.Empty(player.Chests);
        }
    }

    [Fact]
    public void AfterRaceChestsOpenBeforeTheBonusChestEachGradedByPlacement()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = TestWorld.Me(backend);
            var chest = StartRewards(player, new Chest { Source = "bonus", Placement = 2 }, new Chest { Source = "career_sack", Placement = 0 },
                new Chest { Source = "matchmaking", Placement = 2 });
            var unlock = chest.upgradeRoot.GetComponent<ChestUnlockController>();
            var opened = new List<string>();
            for (int i = 0; i < 3; i++)
            {
                Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 10));
                opened.Add(chest.chestHelper.Chest.chestSource + " " + chest.chestHelper.Chest.type);
                TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
                TapThrough(chest);
            }
            // The after-race chests open before the bonus one, whatever order they were added in.
            // Placement 0 gives gold and placement 2 gives wood.
            Assert.Equal(new[] { "career_sack GOLD", "matchmaking WOOD", "bonus WOOD" }, opened);
            // The last chest opened is the bonus one.
            Assert.False(unlock.keyRoot.activeSelf); // a bonus chest is upgraded by a video only
            Assert.False(unlock.unlockButton.activeSelf);
            Assert.True(unlock.videoButton.activeSelf);
            Assert.Empty(player.Chests);
            Assert.True(EngineLoop.RunUntil(BackInTheMenu, 5));
        }
    }

    [Fact]
    public void PostRaceRewardsShowTheXpThenTheLevelUpAndLeagueUpEachWithItsChest()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = TestWorld.Me(backend);
            // The level-up is flagged by hand, so the level panel follows the XP gain.
            player.Xp = player.LastGivenXp = 150; // a race gave 150 XP: level 2
            player.GainedLevel = true;
            var chest = StartRewards(player, new Chest { Source = "levelUp", Placement = 1 }, new Chest { Source = "leagueUp", Placement = 0 });
            var rewards = MenuStateController.Instance.rewardsController;
            Assert.True(EngineLoop.RunUntil(() => rewards.experienceGain.activeInHierarchy, 5));
            Assert.True(EngineLoop.RunUntil(() => rewards.experienceGain.GetComponent<ProfileData>().XpAdd.text == "+150", 3));
            Assert.Equal(150, (int)CloudPlayerPrefs.Instance.GetInt("lastGiveXPShown"));
            Assert.True(EngineLoop.RunUntil(() => rewards.levelRoot.activeInHierarchy, 10));
            Assert.Equal(150, (int)CloudPlayerPrefs.Instance.GetInt("lastLevelXP"));
            TestWorld.Tap(rewards.levelRoot, "OnClaimLevelBonus");
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 10));
            Assert.Equal("levelUp", chest.chestHelper.Chest.chestSource);
            TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
            TapThrough(chest);

            Assert.True(EngineLoop.RunUntil(() => rewards.leagueRoot.activeInHierarchy, 10));
            TestWorld.Tap(rewards.leagueRoot, "OnClaimLeagueBonus");
            Assert.True(EngineLoop.RunUntil(() => chest.upgradeRoot.activeInHierarchy, 10));
            Assert.Equal(ChestType.SPECIAL, chest.chestHelper.Chest.type);
            TestWorld.Tap(chest.upgradeRoot, "OnSkipUpgrade");
            TapThrough(chest);
            Assert.True(EngineLoop.RunUntil(BackInTheMenu, 5));
            Assert.Empty(player.Chests);
            // Claiming the level bonus clears the level-up flag.
            Assert.False(ExperienceManager.Instance.GetExperienceLevel().gainedLevel);
        }
    }

    [Fact]
    public void ChestTesterAsksTheBackendForATestChestAndOpensIt()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = TestWorld.Me(backend);
            var chest = TestWorld.MainMenu().rewardsController.chestController;
            var tester = Prefab.Part<ChestTester>(null);
            // The maximum is raised first, because a Slider clamps its value to its range and
            // would cut 2 down to the default maximum of 1.
            tester.placementSlider.maxValue = 3;
            tester.placementSlider.value = 2;
            // Called directly so the label is updated without relying on the slider's listener.
            tester.SliderValueChanged(tester.placementSlider.value);
            tester.upgradeToggle.isOn = true;
            tester.gameObject.SetActive(true);

            tester.OnButton();
            Assert.True(EngineLoop.RunUntil(() => chest.gameObject.activeInHierarchy, 5));
            Assert.Equal("Placement: 2", tester.sliderLabel.text);
            Assert.Equal(("matchmaking", ChestType.WOOD, true), (chest.chestHelper.Chest.chestSource, chest.chestHelper.Chest.type, chest.chestHelper.Chest.isUpgraded));
            TapThrough(chest); // upgraded already: claimed without the unlock panel
            Assert.False(chest.upgradeRoot.activeSelf);
            // The wood chest gives 200 and 2: 1000 + 200 and 20 + 2.
            Assert.Equal((1200, 22), (player.Coins, player.Diamonds));
        }
    }

    [Fact]
    public void AGiftIsShownOnceMarkedSeenAndClearedOnTheBackend()
    {
        using (var backend = TestWorld.StartLoggedIn())
        {
            Player player = TestWorld.Me(backend);
            // The gift adds 50 diamonds to the starting 20, making 70.
            backend.Gift(Backend.Instance.myDevice, "diamonds", 50, "");
            TestWorld.Refresh(); // an economy update: PopupController.CheckMessages
            var popup = PopupController.Instance;
            Assert.True(popup.currencyRoot.activeSelf);
            Assert.Equal(string.Format(I2.Loc.ScriptLocalization.Get("RECEIVED_DIAMONDS"), "50"), popup.currencyRoot.GetComponent<CurrencyPopupHelper>().titleText.text);
            Assert.Equal(70, CurrencyManager.Instance.GetCurrencyAmount(CurrencyManager.CurrencyType.HARD));
            // The message is marked seen by its id, which is why the copy delivered again below is
            // skipped.
            Assert.Equal("seen", (string)CloudPlayerPrefs.Instance.GetString("message1"));
            Assert.True(EngineLoop.RunUntil(() => player.Messages.Count == 0, 5));
            TestWorld.Yes();

            // The same message delivered again (as if the clear had not reached the backend) is not shown again.
            player.Messages.Add(new Message { Id = 1, Type = "diamonds", Amount = 50, Source = "admin", Text = "" });
            TestWorld.Refresh();
            Assert.False(popup.enabled);
            Assert.True(EngineLoop.RunUntil(() => player.Messages.Count == 0, 5));

            backend.Gift(Backend.Instance.myDevice, "text", 0, "Welcome back!");
            TestWorld.Refresh();
            Assert.True(popup.plainTextRoot.activeSelf);
            Assert.Equal("Welcome back!", popup.plainMessage.text);
        }
    }

    [Fact]
    public void NewsAreFetchedAtTheStartAndTheMessagesScreenListsThemAndMarksThemRead()
    {
        var server = InitScene.StartBackend();
        server.AddNews("1.1", "Snow peak is open");
        server.AddNews("1.2", "The buggy is here");
        using (var backend = TestWorld.StartLoggedIn(server))
        {
            var news = NewsHelper.Instance;
            Assert.True(EngineLoop.RunUntil(() => news.FetchCompleted, 5));
            Assert.True(news.HasNewMessages());

            var menu = TestWorld.MainMenu();
            TestWorld.Open(menu.topBar, "OnProfile", MenuState.PROFILE);
            TestWorld.Open(menu.profile, "OnMessagesButton", MenuState.MESSAGES);
            var rows = menu.messageView.GetComponent<MessageMenuController>().messageRoot.GetComponentsInChildren<MessageItemController>();
            // The newest news item comes first.
            Assert.Equal(new[] { "1.2", "1.1" }, rows.Select(r => r.header.text));
            Assert.Equal("The buggy is here", rows[0].content.text);
            Assert.Equal(2, (int)CloudPlayerPrefs.Instance.GetInt("latestNewsId"));
            // Once the messages screen is opened, nothing counts as new.
            Assert.False(news.HasNewMessages());
        }
    }

    [Fact]
    public void TheSharedConfigFromTheBackendFillsTheManagersAndTheShippedOneServesWhenItIsDown()
    {
        // The makers publish a config that changes the upgrade prices' start, the buggy's level and the penalty.
        using (var backend = new BackendServer())
        {
            // Published before the backend starts, so the first fetch already gets it.
            TestWorld.Publish(backend, config => {
                config.SetString("CarUpgradeManager", "{\"settings\":{\"startPrice\":300}}");
                config.SetString("cars", "{\"3.Buggy\":{\"requiredLevel\":2}}");
                config.SetInt("matchmakingPenalty", 45);
            });
            backend.Start();
            TestWorld.Reset();
            Scenes.Start(backend.Url);
            Assert.Equal(200, CarUpgradeManager.Instance.settings.startPrice); // the shipped config, until the backend answers
            // The penalty serves as the sign that the shared config has arrived. The other values
            // are then checked without waiting.
            Assert.True(EngineLoop.RunUntil(() => CloudPlayerPrefs.SharedInstance.GetInt("matchmakingPenalty") == 45, 20));
            Assert.Equal(300, CarUpgradeManager.Instance.settings.startPrice);
            Assert.Equal(2, CarManager.Instance.FindCar("3.Buggy").requiredLevel);
        }

        TestWorld.Reset();
        // With no backend, login fails and the shipped values hold.
        Scenes.Start("http://127.0.0.1:9"); // nothing listens
        EngineLoop.RunFrames(60);
        Assert.False(Backend.HasLoggedIn);
        Assert.Equal(-30, (int)CloudPlayerPrefs.SharedInstance.GetInt("matchmakingPenalty"));
        Assert.Equal(10, InappHelper.Instance.GetPrice("coinConversion"));
        Assert.Equal(3, CarManager.Instance.FindCar("3.Buggy").requiredLevel);
    }

    /// <summary>The player's chests read, then the menu back from a race started in the online menu (its Start starts the rewards).</summary>
    static ChestOpenController StartRewards(Player player, params Chest[] chests)
    {
        player.Chests.AddRange(chests);
        TestWorld.Refresh();
        TestWorld.MainMenu();
        // Loading the main menu with its root set to the online menu is what makes its Start run
        // the post-race rewards instead of the plain menu.
        MenuStateController.MenuRoot = MenuStateController.multiPlayer; // as an online race leaves it
        UnityEngine.SceneManagement.SceneManager.LoadScene(Singleton.mainmenuScene);
        // The scene load takes effect on the next frame, so the controller is read only after one
        // frame has run.
        EngineLoop.Frame();
        return MenuStateController.Instance.rewardsController.chestController;
    }

    internal static bool BackInTheMenu()
    {
        return MenuStateController.Instance.GetMenuState() == MenuState.MULTI && MenuStateController.Instance.multiMenu.activeSelf;
    }

    /// <summary>Once the chest is claimed, taps it as the player does until it closes; returns what each item showed.</summary>
    internal static List<string> TapThrough(ChestOpenController chest)
    {
        var tap = chest.trophyRender.GetComponent<Button>();
        // The trophy button turns interactable only once the claim is done, so this first wait
        // covers the claim itself.
        Assert.True(EngineLoop.RunUntil(() => tap.interactable, 10), "the chest was not claimed");
        var display = chest.itemDisplay;
        var shown = new List<string>();
        // Each tap or Convert reveals one item, so the loop runs once per chest item.
        while (shown.Count < chest.chestHelper.Chest.chestItems.Count)
        {
            // A duplicate item shows the Convert panel rather than making the trophy tappable
            // again. Either one counts as ready.
            Assert.True(EngineLoop.RunUntil(() => tap.interactable || chest.duplicateRoot.activeSelf, 10));
            if (chest.duplicateRoot.activeSelf) TestWorld.Tap(chest.duplicateRoot, "OnConvertButton");
            else TestWorld.Tap(tap);
            // Cars' skins and parts show a title; coins and diamonds show only an amount.
            shown.Add(display.partRoot.activeSelf ? display.titleText.text : display.amountText.text);
        }
        var helper = chest.chestHelper;
        // One last tap after every item is shown closes the chest.
        Assert.True(EngineLoop.RunUntil(() => tap.interactable, 10));
        TestWorld.Tap(tap);
        // The helper changes when a queued chest opens in the same controller. Waiting only for
        // the object to close would time out whenever more chests follow.
        Assert.True(EngineLoop.RunUntil(() => !chest.gameObject.activeSelf || chest.chestHelper != helper, 5)); // closed, or the next one open
        return shown;
    }
}
