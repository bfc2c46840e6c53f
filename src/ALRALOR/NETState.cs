namespace ALRALOR
{
    public enum NETState
    {
        NET_DisConnet = 0,
        NET_Conneting,
        NET_Opend
    }
}
