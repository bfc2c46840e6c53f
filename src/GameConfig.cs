/*
 * Holds fixed host names, task loop names, package and game names, and the numeric message codes
 * for WebSocket and HTTP requests. It also builds regional WebSocket and HTTP URLs. The WS and
 * HTTP codes reuse the same small numbers, so each set is only meaningful within its own protocol.
 */
using System.Collections.Generic;

public class GameConfig {
    private const string defaultRegion = "us";
    public const string BaseUrl = "game-server.example";
    public const string UdpUrl = "game-server.example";
    public const string WS_Skidstorm_Game = "WS_Skidstorm_Game";
    public const string WS_Skidstorm_OutSide = "WS_Skidstorm_OutSide";
    public const string Http_Skidstorm = "Http_Skidstorm";
    public const string UDP_Skidstorm = "Skidstorm_Udp";
    public const string GameName = "skidstorm";
    public const string PackageName = "com.skidstorm";
    //心跳编码
    public const int WS_Heart = 10000; //心跳
    //数据库操作-写房间数据
    public const int WS_WriteRoomData = 1;	//写房间数据
    public const int WS_GetRoomData = 2;		//读房间数据
    //玩家数据
    public const int WS_WritePlayerData = 3;//写玩家数据
    public const int WS_GetPlayerData = 4;	//获取玩家数据
    //逻辑操作
    public const int WS_GetNetTime = 5;		//获取同步信息
    public const int WS_GetPlayerId = 6;		//获取玩家Id信息

    public const int WS_ChangeMaster = 7;	//改变房主
    public const int WS_PlayerIn = 8;		//玩家进入
    public const int WS_PlayerOut = 9;		//玩家离开
    //通知
    public const int WS_OnMasterChanged = 10;	//改变房主通知（给自己）
    //http
    public const int HTTP_CreateRoom = 1;   //创建房间
    public const int HTTP_JoinRoom = 2;     //加入房间
    public const int HTTP_GetRoonList = 3;  //获取房间列表
    public const int HTTP_ExitRoom = 4;     //退出房间
    public const int HTTP_GetUDPUrl = 5;    //获取udp地址
	public const int HTTP_JoinOrCreateRoom = 6; //如果房间存在则进入，不存在则创建
    // 事件回调接口
    public const string ON_SOCKET_OUTSIDE_RECEIVE_DADA = "ON_SOCKET_OUTSIDE_RECEIVE_DADA";
    public const string ON_HTTP_RECEIVE_DADA = "ON_HTTP_RECEIVE_DADA";

    public static string GetSocketUrl(string region)
    {
        return "ws://" + ParseRegion(region) + "ws.game-server.example:80";
    }
		
    public static string GetHttpUrl(string region)
    {
        return "http://" + ParseRegion(region) + ".game-server.example:80";
    }

    /// <summary>
    /// A null region gives "us", and input is lowercased. "asia" maps to "cn", and anything not in
    /// regions falls back to "us", so "Asia" gives "cn" and "jp" gives "us".
    /// </summary>
    private static string ParseRegion(string region)
    {
        if (region == null)
            return defaultRegion;
        region = region.ToLower();
        //为了以前的版本兼容
        if (region == "asia")
            region = "cn";
        if (regions.Contains(region))
            return region;
        return defaultRegion;
    }

    /// <summary>
    /// ParseRegion accepts only entries of this public list, so adding one here allows a new region
    /// prefix.
    /// </summary>
    public static List<string> regions = new List<string>()
    {                 
        "us",
        "eu",
        "cn"
    };
}



public class RoomData
{
    private string roomId;
    private int MaxPlayers;
    private string password;
    private int turns;
}
