/*
 * Holds one HTTP reply's outcome: success flag, result code, body bytes and length, task id and
 * error text.
 */
namespace ALRALOR
{
    public class HttpResponse
    {
        public bool bSuc;
        public long lResultCode;
        public byte[] aContent;
        public int nContentLen;
        public string szReqTaskGuid = string.Empty;
        public string szErrorStr = string.Empty;
    }
}
