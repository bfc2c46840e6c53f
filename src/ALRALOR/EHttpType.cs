namespace ALRALOR
{
    /// <summary>
    /// Passed to the native library as an int, so the numbers are part of its interface.
    /// </summary>
    public enum EHttpType
    {
        HTTP_GET = 0,
        HTTP_POST = 1
    }
}
