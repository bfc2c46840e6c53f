/*
 * Holds a room ID and a UDP URL and port in a lazily created singleton shared through Instance.
 */
using UnityEngine;

public class TempData
{
    private static volatile TempData ms_Instance;
    public int roomId;
    public int UdpPort;
    public string UdpUrl = string.Empty;

    private TempData()
    {
    }

    public static TempData Instance
    {
        get
        {
            if (ms_Instance == null)
            {
                ms_Instance = new TempData();
            }
            return ms_Instance;
        }
    }
}
