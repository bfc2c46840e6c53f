using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// The rules the online jobs rest on: the car record sent 15 times a second, the game server's control frames, the
/// chat framing over TCP, the rank lost by leaving a league race, and the room taps refused.
/// </summary>
public class NetworkRulesTests
{
    [Fact]
    public void ACarRecordIsItsIdSeventeenCarBytesAndTheTimeTheMastersBotsFollowFromTheEndAndItReadsBackIntoAnotherCar()
    {
        using (var w = new OnlineWorld(servers: false))
        {
            Races.SingleRace(w.Menu);
            Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Jungle_speedway", 5));
            EngineLoop.RunFrames(2);
            var me = GameManager.Instance.PlayerCar;
            var bots = GameManager.Instance.Cars.Where(c => c.IsBot()).ToList();
            // Where the engine has the cars, and how they move.
            Place(me, new Vector3(40f, 2f, -30f), 90f, new Vector3(12f, 0f, -4f));
            me.steeringInput = 0.8f;
            me.boosting = true;
            me.lapCheck.SetLap(2);
            Place(bots[0], new Vector3(-70f, 0.5f, 55f), 200f, new Vector3(-3f, 1f, 20f));

            MyPlayer.Me.IncludePlayersInData = new List<MyPlayer> { bots[0].player, bots[1].player };
            byte[] data = (byte[])MyPlayer.Me.Serialize().Clone();
            Assert.Equal(3 * 29, data.Length);
            Assert.Equal(new[] { MyPlayer.Me.ID, bots[1].player.ID, bots[0].player.ID }, new[] { 0, 29, 58 }.Select(at => BitConverter.ToInt32(data, at)));
            Assert.Equal((double)MultiplayerHelper.ServerTime, BitConverter.ToDouble(data, 4 + 17), 0.05);  // the real clock moved on since

            // A remote car reads the record at its offset, as the records of a received packet are read.
            var reader = bots[2];
            reader.player.DeSerialize(data, 0);
            SyncData read = reader.multiplayerCar.GetLatestMessage();
            AssertNear(new Vector3(40f, 2f, -30f), read.position, 0.05f);
            Assert.Equal(90f, read.rotation.eulerAngles.y, 0.5f);
            AssertNear(new Vector3(12f, 0f, -4f), read.velocity, 0.05f);
            Assert.True(read.boosting);
            Assert.Equal(1f, read.steerInput);
            Assert.Equal(2, reader.lapCheck.CurrentLap);
            reader.player.DeSerialize(data, 58);
            read = reader.multiplayerCar.GetLatestMessage();
            AssertNear(new Vector3(-70f, 0.5f, 55f), read.position, 0.05f);
            Assert.Equal(200f, read.rotation.eulerAngles.y, 0.5f);
            AssertNear(new Vector3(-3f, 1f, 20f), read.velocity, 0.05f);
            Assert.Equal(1, reader.lapCheck.CurrentLap);
        }
    }

    [Fact]
    public void ControlFramesAddAPlayerApplyItsMetadataSwitchTheMasterThenTheRoomsMetadataSetTheServerTimeAndDropThePlayer()
    {
        using (new OnlineWorld())
        {
            // The network library's name for the control socket: the one the server's time arrives on.
            controlLoop = null;
            Action<string, byte[], long> received = (loop, data, at) => { if (data.Length == 10 && BitConverter.ToInt16(data, 0) == 5) controlLoop = loop; };
            ReceiveSocketData.OnReceivedData += received;
            MultiplayerHelper.JoinRoom("us", "4242");
            Assert.True(EngineLoop.RunUntil(() => MultiplayerHelper.IsInRoom && controlLoop != null, 10), "not in the room");
            ReceiveSocketData.OnReceivedData -= received;
            EngineLoop.RunFrames(5);
            Assert.True(MyPlayer.Me.IsMaster);

            Control(8, BitConverter.GetBytes(2002L));
            MyPlayer ann = GameRoom.CurrentRoom.FindPlayer(2002);
            Assert.NotNull(ann);
            Control(4, Encoding.ASCII.GetBytes("{\"id\":2002,\"username\":\"Ann\",\"car\":\"1.Mini\"}"));
            Assert.Equal("Ann", ann.Username);
            Assert.Equal("1.Mini", ann.CarName);
            Control(4, Encoding.UTF8.GetBytes("{\"id\":2002,\"username\":\"Änne\",\"car\":\"1.Mini\"}"));
            Assert.Equal("Änne", ann.Username);  // the name as the other game sent it, in UTF-8
            Control(2, Encoding.ASCII.GetBytes("{\"laps\":5}"));
            Assert.NotEqual(5, GameRoom.CurrentRoom.Metadata.GetInt("laps"));  // the master's own room data stays

            Control(10, new byte[] { 2 }.Concat(BitConverter.GetBytes(2002L)).ToArray());
            Assert.Same(ann, GameRoom.CurrentRoom.MasterClient);
            Assert.False(MyPlayer.Me.IsMaster);
            Control(2, Encoding.ASCII.GetBytes("{\"laps\":5}"));
            Assert.Equal(5, GameRoom.CurrentRoom.Metadata.GetInt("laps"));

            Control(5, BitConverter.GetBytes(5000000000L));
            Assert.InRange((double)MultiplayerHelper.ServerTime, 5000000.0, 5000001.0);
            Control(9, BitConverter.GetBytes(2002L));
            Assert.Null(GameRoom.CurrentRoom.FindPlayer(2002));
            Assert.Contains(ann, GameRoom.CurrentRoom.DisconnectedPlayers);
        }
    }

    [Fact]
    public void AJoiningPlayerAsksTheGameServerForThePlayersAlreadyInTheRoomByTheirWholeIds()
    {
        using (new OnlineWorld())
        using (var http = new System.Net.Http.HttpClient())
        using (var ann = new System.Net.WebSockets.ClientWebSocket())
        {
            // Ann (2002, an id past one byte) is in room 4242 first, with her car written; the time request after it
            // is answered once the server has taken her data.
            http.GetStringAsync(GameConfig.GetHttpUrl("us") + "?key=" + GameConfig.HTTP_JoinOrCreateRoom + "&userId=2002&roomId=4242").Wait();
            ann.ConnectAsync(new Uri(GameConfig.GetSocketUrl("us") + "/4242/2002/control"), default).Wait();
            byte[] meta = BitConverter.GetBytes((short)3).Concat(Encoding.ASCII.GetBytes("{\"id\":2002,\"username\":\"Ann\",\"car\":\"1.Mini\"}")).ToArray();
            ann.SendAsync(meta, System.Net.WebSockets.WebSocketMessageType.Binary, true, default).Wait();
            ann.SendAsync(BitConverter.GetBytes((short)GameConfig.WS_GetNetTime), System.Net.WebSockets.WebSocketMessageType.Binary, true, default).Wait();
            ann.ReceiveAsync(new byte[64], default).Wait();

            MultiplayerHelper.JoinRoom("us", "4242");
            Assert.True(EngineLoop.RunUntil(() => GameRoom.CurrentRoom?.FindPlayer(2002)?.CarName == "1.Mini", 10), "Ann's data did not come");
        }
    }

    [Fact]
    public void ChatFramesSplitAnywhereAcrossReadsComeOutWholeAndInOrderAndABrokenFrameIsSkipped()
    {
        byte[] first = new ChatMessage("lobby42", "{\"sender\":\"Ann\",\"message\":\"héllo\"}").Serialize();
        byte[] second = ChatMessage.CreateCommand("clanChatChannel7", "INFO").Serialize();
        byte[] stream = first.Concat(second).ToArray();
        for (int split = 1; split < stream.Length; split++)
        {
            byte[] overflow = null;
            var messages = ChatMessage.ParseMessages(stream.Take(split).ToArray(), ref overflow);
            messages.AddRange(ChatMessage.ParseMessages(stream.Skip(split).ToArray(), ref overflow));
            Assert.Equal(new[] { "lobby42", "clanChatChannel7" }, messages.Select(m => m.Room));
            Assert.Equal("héllo", messages[0].MessageJson.GetString("message"));
            Assert.Equal("INFO", messages[1].MessageJson.GetString("command"));
            Assert.Null(overflow);
        }

        byte[] broken = ChatMessage.HEADER.Concat(BitConverter.GetBytes(-1)).Concat(BitConverter.GetBytes(2)).ToArray();
        byte[] none = null;
        var after = ChatMessage.ParseMessages(broken.Concat(second).ToArray(), ref none);
        Assert.Equal("clanChatChannel7", after.Single().Room);
    }

    [Fact]
    public void LeavingALeagueRaceEarlyCostsThePenaltyAboveTheSecondLeagueUnlessAFreeDisconnectIsLeft()
    {
        using (var w = new OnlineWorld(servers: false))
        {
            // The penalty as the code's default and the backend have it.
            CloudPlayerPrefs.SharedInstance.SetInt("matchmakingPenalty", -30);
            Assert.Equal(870, LeaveLeagueRace(w, 900, 0));
            Assert.Equal(MenuStateController.MenuPopup.RANK_PENALTY, MenuStateController.popupType);
            Assert.Equal(900, LeaveLeagueRace(w, 900, 1));
            Assert.Equal(500, LeaveLeagueRace(w, 500, 0));  // the second league pays nothing
        }
    }

    [Fact]
    public void ARoomTapIsRefusedWhenTheRoomIsFullWhenThePlayerWasKickedAndOnAWrongPassword()
    {
        using (new OnlineWorld(servers: false))
        {
            Assert.Equal("Room is full", Tap("{\"playerCount\":4,\"maxPlayers\":4}"));
            Assert.Equal("You are banned from room.", Tap("{\"playerCount\":1,\"maxPlayers\":4,\"kickPlayers\":[" + MyPlayer.Me.ID + "]}"));
            Assert.Equal("Invalid password!", Tap("{\"playerCount\":1,\"maxPlayers\":4,\"password\":\"secret\"}", "guess"));
            Assert.Null(Tap("{\"playerCount\":1,\"maxPlayers\":4,\"isOpen\":false}"));  // a race in progress: the row takes no tap
            Assert.False(MultiplayerHelper.IsJoiningRoom);
            Assert.Equal("", Tap("{\"playerCount\":1,\"maxPlayers\":4,\"password\":\"secret\"}", "secret"));
            Assert.True(MultiplayerHelper.IsJoiningRoom);
            Assert.Equal("7", GameRoom.CurrentRoom.ID);
        }
    }

    static void Place(ArcadeCarController car, Vector3 position, float heading, Vector3 velocity)
    {
        car.transform.position = position;
        car.transform.rotation = Quaternion.Euler(0f, heading, 0f);
        car.carRigidBody.velocity = velocity;
    }

    static void AssertNear(Vector3 expected, Vector3 actual, float tolerance)
    {
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, "expected " + expected + ", got " + actual);
    }

    static string controlLoop;

    /// <summary>A frame of the given type from the game server's control socket, as the network library hands it on.</summary>
    static void Control(short type, byte[] payload)
    {
        var frame = new ReceiveSocketData();
        frame.SetOriginData(controlLoop, BitConverter.GetBytes(type).Concat(payload).ToArray(), 0);
        frame.Execute();
    }

    /// <summary>In a league race (a room of this player alone) the player leaves for the menu before any result: the rank after.</summary>
    static int LeaveLeagueRace(OnlineWorld w, int rank, int freeDisconnects)
    {
        w.SetRank(rank, freeDisconnects);
        GameRoom.CurrentRoom = new GameRoom("1");
        GameRoom.CurrentRoom.Players.Add(MyPlayer.Me);
        GameRoom.CurrentRoom.MasterClient = MyPlayer.Me;
        GameManager.Multiplayer(GameManager.RaceType.RACINGLEAGUE, "Jungle_speedway");
        Assert.True(EngineLoop.RunUntil(() => SceneManager.GetActiveScene().name == "Jungle_speedway", 5));
        EngineLoop.RunFrames(30);
        SceneManager.LoadScene(Singleton.mainmenuScene);
        EngineLoop.Frame();
        return Profile.GetProfile().root.GetInt("rank");
    }

    /// <summary>A tap on a row of the room list for a room with this metadata; with a password typed into the prompt. The
    /// popup's text after, or null if the row takes no tap.</summary>
    static string Tap(string metadata, string typed = null)
    {
        var room = new GameRoom("7");
        room.SetMetadata(SimpleJson.SimpleJson.DeserializeObject<SimpleJson.JsonObject>(metadata));
        var item = UnityEngine.Object.Instantiate(MenuStateController.Instance.joinCreate.GetComponent<RoomMenuController>().roomPrefab).GetComponent<RoomItemHelper>();
        item.SetInfo(room);
        if (!item.GetComponent<UnityEngine.UI.Button>().interactable)
            return null;
        PopupController.Instance.plainMessage.text = "";
        TestWorld.Tap(item.GetComponent<UnityEngine.UI.Button>());
        if (typed != null)
        {
            Assert.True(PopupController.Instance.inputRoot.activeSelf);
            PopupController.Instance.inputField.text = typed;
            TestWorld.Yes();
        }
        return PopupController.Instance.plainMessage.text;
    }
}
