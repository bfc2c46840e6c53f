/*
 * Provides one shared GameLogic object, created on the first read of Instance; the private
 * constructor stops other code from making more. The room, player and time members are private and
 * grouped by region.
 */
using UnityEngine;

// 游戏逻辑类
public class GameLogic
{
    /// <summary>
    /// Instance assigns this field only when it is null, so repeated reads return the same object.
    /// </summary>
    private static volatile GameLogic _Instance;

    private GameLogic()
    {
    }

    public static GameLogic Instance
    {
        get
        {
            // The null check and the assignment are separate steps with no lock.
            if (_Instance == null)
            {
                _Instance = new GameLogic();
            }
            return _Instance;
        }
    }

    #region 循环创建房间

    private RoomData[] GetRoomList(string area)
    {

        return null;
    }

    #region 创建房间
    //进入创建房间
    private void CreateRoom(string roomName , string area , int MaxPlayers ,int turns , string password = "")
    {

    }

    //创建失败
    private void OnCreateRoomFailed()
    {

    }

    //创建成功
    private void OnCreateRoomSuccess(string roomId)
    {
        
    }
    #endregion


    #region 加入房间
    private void JoinRoom(string roomId , string area , string password = "")
    {

    }

    private void OnJoinRoomFailed(int code , string msg)
    {
        
    }

    private void OnJoinRoomSuccess()
    {
    }
    #endregion



    //获取房间内的玩家列表人数-玩家ID
    private byte GetPlayerIdListOfRoom(string roomId , string area)
    {
        return 0;
    }

    //获取游戏的房间数据数据-公用数据（hash表形式的数据）
    private string GetRoomDataOfRoom(string roomId , string area)
    {
        return null;
    }

    //写游戏的房间数据-公用数据（hash表形式的数据）
    private void WriteRoomData(string roomId , string area , string jsonData)
    {

    }

    //获取网络同步时间
    private long GetSynchronizedTime(string roomId , string area)
    {
        return 0;
    }

    // 获取用户的私密数据-jsonData推荐使用hash表的格式
    private string GetPlayerData(byte playerId)
    {
        return null;
    }

    //写用户的私密数据-jsonData推荐使用hash表的格式
    private void WritePlayerData(byte playerId , string data)
    {

    }


    //通知玩家准备-大胆匹配后创建房间
    private void PlayerReady(bool state)
    {

    }
    #endregion

}
