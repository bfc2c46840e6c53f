namespace ALRALOR
{
    public delegate void HttpCallback(HttpResponse resp);
}
