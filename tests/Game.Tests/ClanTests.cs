using System;
using System.Linq;
using Servers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static MenuWorld;
using static TestWorld;

/// <summary>Clans, the clan lobby, top players and the clan admin panel TestCanvas.</summary>
public class ClanTests
{
    [Fact]
    public void BrowsingListsClansAroundThePlayersRankSearchScrollsToTheBestRankedNameMatchAndATapOpensTheClan()
    {
        using (var w = new MenuWorld())
        {
            NewClan(w, "Night Owls", "NO", 900);
            NewClan(w, "Iron Vipers", "IV", 500);
            NewClan(w, "Viper Squad", "VS", 100);
            w.Me.Rank = 300;
            Refresh();
            var browse = Browse(w);
            Until(() => browse.scroll.ScrollData.Count == 3);
            string[] ranked = { "Night Owls", "Iron Vipers", "Viper Squad" };
            Assert.Equal(ranked, browse.scroll.ScrollData.Values.Cast<ClanBrowseItem.ClanData>().Select(c => c.name));
            Assert.Equal(2, browse.scroll.currentIndex); // Viper Squad's, at the player's rank

            // The ranked page around the best-ranked clan whose name holds the text, scrolled to it; no match changes nothing.
            browse.searchInput.text = "vip";
            Tap(browse, "OnSearch");
            Until(() => browse.scroll.currentIndex == 1);
            Assert.Equal(ranked, browse.scroll.ScrollDataKeysSorted.Select(rank => Clan(browse, rank).name));
            Assert.Equal("Iron Vipers", TopRow(browse).currentData.name);
            browse.searchInput.text = "zzz";
            Tap(browse, "OnSearch");
            Assert.False(EngineLoop.RunUntil(() => browse.scroll.currentIndex != 1 || browse.scroll.ScrollData.Count != 3, 1));

            Tap(TopRow(browse).GetComponent<Button>());
            Shown(w.Menu.clanProfileMenu);
            var profile = w.Menu.clanProfileMenu.GetComponent<ClanProfileMenuController>();
            Assert.Equal("Iron Vipers", profile.clanName.text);
            Assert.Equal("MEMBERS: 1 / 50", profile.memberText.text);
        }
    }

    [Fact]
    public void CreatingAClanChecksDiamondsNameTagAndWordsAndRefusesATakenName()
    {
        using (var w = new MenuWorld())
        {
            NewClan(w, "Alpha", "AL", 900);
            w.FromMulti("OnChestUpgradeButton", w.Menu.clanMenu);
            var clans = w.Menu.clanMenu.GetComponent<ClanMenuController>();
            Tap(clans.topBar, "Tab0"); // my clan
            Assert.True(clans.notInClanContent.activeSelf);

            Assert.Equal("Not enough diamonds.", Create(clans, "Racers", "RC")); // 20 of 50
            w.Me.Diamonds = 120;
            Refresh();
            Assert.Equal("Clan name is too short!", Create(clans, "Rac", "RC"));
            Assert.Equal("Clan tag is too short! Needs to be 2-4 characters", Create(clans, "Racers", "R"));
            Assert.Equal("Clan tag contains invalid characters!", Create(clans, "Racers", "[R]"));
            Assert.Equal("Clan name or tag inappropriate!", Create(clans, "Darn Racers", "RC"));
            Assert.Equal("CLAN_REQUIREMENTS", Create(clans, "alpha", "XY")); // taken: NAME_NOT_AVAILABLE
            Assert.Equal(120, w.Me.Diamonds);

            Assert.Equal("CLAN_CREATED_SUCCESFULLY", Create(clans, "Racers", "RC"));
            Assert.Equal(70, w.Me.Diamonds);
            Assert.Equal(10, w.Backend.State.Clans.Single(c => c.Name == "Racers").Members.Single(m => m.Player == w.Me.Id).Permissions);
            Until(() => clans.myClanContent.activeSelf);
            Assert.Equal("RC", Profile.GetProfile().root.GetString("clanTag"));
        }
    }

    [Fact]
    public void AJoinRequestWaitsForTheAdminAndAMemberCanLeave()
    {
        using (var w = new MenuWorld())
        {
            var alpha = NewClan(w, "Alpha", "AL", 900);
            var profile = OpenClan(w, "Alpha");
            Assert.True(profile.joinButton.activeSelf);

            Tap(profile.joinButton.GetComponent<Button>());
            Until(() => PopupController.Instance.plainMessage.text == "REQUEST_SENT");
            Assert.Equal(0, alpha.Members.Single(m => m.Player == w.Me.Id).Permissions);
            Assert.False(profile.joinButton.activeSelf);
            Assert.False(ClanHelper.IsPlayerInClan());

            alpha.Members.Single(m => m.Player == w.Me.Id).Permissions = 3; // the admin accepts
            profile = OpenClan(w, "Alpha");
            Assert.True(ClanHelper.IsPlayerInClan());
            Assert.True(profile.leaveButton.activeSelf);
            Tap(profile.leaveButton.GetComponent<Button>());
            Yes(); // LEAVE_CLAN_CONFIRM
            Until(() => PopupController.Instance.plainMessage.text == "LEFT_CLAN");
            Assert.DoesNotContain(alpha.Members, m => m.Player == w.Me.Id);
            Assert.False(Profile.GetProfile().root.ContainsKey("clanTag"));
        }
    }

    [Fact]
    public void TheAdminAcceptsOneRequestAndRejectsAnother()
    {
        using (var w = new MenuWorld())
        {
            var clan = NewClan(w, "Racers", "RC", 0, w.Me);
            Player ann = Join(w, clan, "Ann", 0);
            Join(w, clan, "Bob", 0);
            Tap(OpenLobby(w, 10).requestButton.GetComponent<Button>());
            Func<string, RequestItemController> row = name => w.Menu.clanRequests.GetComponentsInChildren<RequestItemController>()
                .SingleOrDefault(r => r.text.text.StartsWith(name + " wants to join"));
            RequestItemController first = null;
            Until(() => (first = row("Ann")) != null); // the cached clan's rows, made again when its refresh answers
            Until(() => first == null && row("Ann") != null && row("Bob") != null);

            Tap(row("Ann").acceptButton.GetComponent<Button>());
            Until(() => row("Ann") == null);
            Tap(row("Bob"), "OnRejectButton");
            Until(() => row("Bob") == null);
            Assert.Equal(new[] { (w.Me.Id, 10), (ann.Id, 3) }, clan.Members.Select(m => (m.Player, m.Permissions)));
            Assert.Equal(2, ClanHelper.GetMemberCount());
        }
    }

    [Fact]
    public void OnlyTheAdminSeesTheRequestsAndKicksAMemberFromTheirProfile()
    {
        using (var w = new MenuWorld())
        {
            var clan = NewClan(w, "Racers", "RC", 100);
            Player ann = Join(w, clan, "Ann", 3);
            Join(w, clan, "Bob", 0);
            clan.Members.Add(new Member { Player = w.Me.Id, Permissions = 3 });
            var lobby = OpenLobby(w, 3);
            Assert.False(lobby.requestButton.activeSelf);
            Assert.False(OpenMember(w, lobby, "Ann").kickRoot.activeSelf);

            clan.Members.Last().Permissions = 10;
            OpenLobby(w, 10);
            Assert.True(lobby.requestButton.activeSelf);
            Assert.Equal("REQUESTS (1)", lobby.requestsText.text);
            var annProfile = OpenMember(w, lobby, "Ann");
            Assert.True(annProfile.kickRoot.activeSelf);
            Tap(annProfile, "OnKickButton");
            Shown(w.Menu.clanProfileMenu); // back to the clan
            Assert.DoesNotContain(clan.Members, m => m.Player == ann.Id);
            Assert.DoesNotContain(ClanProfileMenuController.clanJson.GetArray("players").Cast<SimpleJson.JsonObject>(), p => p.GetInt("id") == ann.Id);
        }
    }

    [Fact]
    public void TheClanLobbyShowsTheClanAndWhoIsOnlineInItsChat()
    {
        using (var w = new MenuWorld())
        {
            var clan = NewClan(w, "Racers", "RC", 40, w.Me);
            var lobby = OpenLobby(w, 10);
            Assert.Equal("Racers", lobby.clanName.text);
            Assert.Equal("<color=#00FF00FF>[RC]</color> ", lobby.clanTag.text);
            Assert.Equal("REQUESTS", lobby.requestsText.text);
            // The chat host is down, and the game goes to the background before the chat connects: its socket is closed.
            EngineLoop.RunFrames(10);
            EngineLoop.ApplicationPause(true);
            EngineLoop.ApplicationPause(false);
            using (var chat = new ChatServer())
            {
                chat.Start();
                Until(() => lobby.playersOnline.text == "Players online: 1", 10);
            }
            Assert.Equal("clanChatChannel" + clan.Id, lobby.chatController.channelID);
        }
    }

    [Fact]
    public void TopPlayersListPlayersHallOfFameFriendsAndClansAndATapOpensTheRow()
    {
        using (var w = new MenuWorld())
        {
            w.Me.Rank = 50;
            Player ann = w.NewPlayer("Ann", 300), bob = w.NewPlayer("Bob", 100);
            ann.LegendaryTrophies = 1;
            bob.LegendaryTrophies = 9;
            bob.Social = "g2";
            w.Me.Friends.Add("g2");
            NewClan(w, "Alpha", "AL", 0, ann);
            string al = "<color=#00FF00FF>[AL]</color> ";
            Refresh();
            var top = w.Menu.topPlayers.GetComponent<TopPlayersController>();
            w.FromMulti("OnLeaderboardsButton", w.Menu.topPlayers);
            Assert.Equal(new[] { "1. " + al + "Ann", "2. Bob", "3. Player" }, Rows(top));

            Tap(top.topBar, "Tab2"); // hall of fame
            Assert.Equal(new[] { "1. Bob", "2. " + al + "Ann", "3. Player" }, Rows(top));
            Pick(top.filterDropDown, "FRIENDS");
            Assert.Equal("FRIENDS", (string)CloudPlayerPrefs.Instance.GetString("hallOfFameFilter"));
            Assert.Equal(new[] { "1. Bob", "2. Player" }, Rows(top));

            Tap(top.topBar, "Tab1"); // clans
            Assert.Equal(new[] { "1. " + al + "Alpha" }, Rows(top));
            Tap(Row(top, 0).GetComponent<Button>());
            Shown(w.Menu.clanProfileMenu);

            w.FromMulti("OnLeaderboardsButton", w.Menu.topPlayers);
            Tap(top.topBar, "Tab0");
            Assert.Equal(3, Rows(top).Length);
            Tap(Row(top, 1).GetComponent<Button>()); // Bob
            Shown(w.Menu.profile);
            var data = w.Menu.profile.GetComponent<ProfileData>();
            Assert.False(data.IsMyProfile);
            Assert.Equal("Bob", data.Username.text);
            Assert.Equal("100", data.Rank.text);
        }
    }

    [Fact]
    public void TheClanAdminPanelListsClansAndPlayersAndPromotesTheSelectedPlayer()
    {
        using (var w = new MenuWorld())
        {
            var clan = NewClan(w, "Racers", "RC", 0, w.Me);
            Player ann = Join(w, clan, "Ann", 3);
            var panel = TestWorld.Screen<TestCanvas>(t => {
                foreach (var template in new[] { t.itemTemplateLeft, t.itemTemplateRight })
                {
                    template.transform.SetParent(new GameObject("List").transform, false); // each list holds its own rows
                    template.AddComponent<TestCanvasItem>();
                    template.AddComponent<Button>();
                    new GameObject("Text").AddComponent<Text>().transform.SetParent(template.transform, false);
                }
            });
            panel.OnRefresh();
            Until(() => PanelRows(panel.itemTemplateRight).Length == 2);
            Assert.Equal(new[] { "Racers (0) (My clan!) []" }, PanelRows(panel.itemTemplateLeft));
            Assert.Equal("Player: 0 (10) (ME!)", PanelRows(panel.itemTemplateRight)[0]);

            panel.itemTemplateRight.transform.parent.GetChild(2).GetComponent<Button>().onClick.Invoke(); // Ann
            EngineLoop.Frame();
            Assert.True(panel.promoteButton.interactable);
            panel.OnPromote();
            Until(() => PanelRows(panel.itemTemplateRight).Contains("Ann: 0 (4)"));
            Assert.Equal(4, clan.Members.Single(m => m.Player == ann.Id).Permissions);
        }
    }

    /// <summary>A clan with one admin: this player, or a new one of that rank.</summary>
    static Clan NewClan(MenuWorld w, string name, string tag, int rank, Player admin = null)
    {
        var clan = new Clan { Id = w.Backend.State.NextClanId++, Name = name, Tag = tag };
        clan.Members.Add(new Member { Player = (admin ?? w.NewPlayer(name + "Boss", rank)).Id, Permissions = 10, Joined = DateTime.UtcNow });
        w.Backend.State.Clans.Add(clan);
        return clan;
    }

    static Player Join(MenuWorld w, Clan clan, string name, int permissions)
    {
        Player p = w.NewPlayer(name, 0);
        clan.Members.Add(new Member { Player = p.Id, Permissions = permissions, Joined = DateTime.UtcNow });
        return p;
    }

    static ClanBrowseController Browse(MenuWorld w)
    {
        w.FromMulti("OnChestUpgradeButton", w.Menu.clanMenu);
        Tap(w.Menu.clanMenu.GetComponent<ClanMenuController>().topBar, "Tab1");
        return w.Menu.clanMenu.GetComponentInChildren<ClanBrowseController>();
    }

    static ClanBrowseItem.ClanData Clan(ClanBrowseController browse, int rank) { return (ClanBrowseItem.ClanData)browse.scroll.ScrollData[rank]; }

    /// <summary>The row the list shows first (where it is scrolled to).</summary>
    static ClanBrowseItem TopRow(ClanBrowseController browse) { return (ClanBrowseItem)browse.scroll.ScrollItems[0]; }

    /// <summary>Create pressed: the text of the popup it ends with.</summary>
    static string Create(ClanMenuController clans, string name, string tag)
    {
        PopupController.Instance.plainMessage.text = "";
        clans.clanName.text = name;
        clans.clanTag.text = tag;
        Tap(clans.notInClanContent, "OnCreateClan");
        Until(() => PopupController.Instance.plainMessage.text != "");
        return PopupController.Instance.plainMessage.text;
    }

    /// <summary>The browse tab, then a tap on the clan the list shows.</summary>
    static ClanProfileMenuController OpenClan(MenuWorld w, string name)
    {
        var browse = Browse(w);
        Until(() => TopRow(browse).currentData?.name == name);
        Tap(TopRow(browse).GetComponent<Button>());
        Shown(w.Menu.clanProfileMenu);
        return w.Menu.clanProfileMenu.GetComponent<ClanProfileMenuController>();
    }

    /// <summary>The clan menu's own tab, once the clan read again gives the player these permissions.</summary>
    static ClanLobbyController OpenLobby(MenuWorld w, int permissions)
    {
        w.FromMulti("OnChestUpgradeButton", w.Menu.clanMenu);
        Until(() => ClanHelper.GetPlayerPermission() == permissions);
        Tap(w.Menu.clanMenu.GetComponent<ClanMenuController>().topBar, "Tab0");
        return w.Menu.clanMenu.GetComponentInChildren<ClanLobbyController>();
    }

    /// <summary>The lobby's profile button, then a tap on the member.</summary>
    static ProfileMenuController OpenMember(MenuWorld w, ClanLobbyController lobby, string name)
    {
        Tap(lobby.profileButton.GetComponent<Button>());
        Shown(w.Menu.clanProfileMenu);
        Tap(w.Menu.clanProfileMenu.GetComponentsInChildren<ClanMemberItemController>().Single(r => r.playerName.text.EndsWith(name)).GetComponent<Button>());
        Shown(w.Menu.profile);
        return w.Menu.profile.GetComponent<ProfileMenuController>();
    }

    static string[] Rows(TopPlayersController top)
    {
        Until(() => !top.loadingIcon.activeSelf);
        return top.itemRoot.GetComponentsInChildren<TopPlayerItem>().Select(r => r.name.text).ToArray();
    }

    static TopPlayerItem Row(TopPlayersController top, int row) { return top.itemRoot.GetComponentsInChildren<TopPlayerItem>()[row]; }

    static string[] PanelRows(GameObject template)
    {
        return template.transform.parent.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();
    }
}
