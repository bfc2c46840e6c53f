namespace ALRALOR
{
    /// <summary>
    /// Connection state of one task loop; a new one is not started and disconnected.
    /// </summary>
    public class NetStateClass
    {
        public bool isStart;
        public NETState netState = NETState.NET_DisConnet;
    }
}
