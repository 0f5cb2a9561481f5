/*
 * WebClient that sets a timeout on each request it creates. GetWebRequest copies
 * TimeoutInMilliseconds onto the request, so a changed value applies to later requests. The
 * default is 60000 ms, or one minute.
 */
using System;
using System.Net;

public class TimeoutWebClient : WebClient
{
    private int timeoutInMilliseconds;

    public int TimeoutInMilliseconds
    {
        get { return timeoutInMilliseconds; }
        set { timeoutInMilliseconds = value; }
    }

    private void SetTimeout(int timeout)
    {
        TimeoutInMilliseconds = timeout;
    }

    public TimeoutWebClient()
    {
        SetTimeout(60000);
    }

    public TimeoutWebClient(int timeoutInMilliseconds)
    {
        SetTimeout(timeoutInMilliseconds);
    }

    protected override WebRequest GetWebRequest(Uri address)
    {
        WebRequest webRequest = base.GetWebRequest(address);
        webRequest.Timeout = TimeoutInMilliseconds;
        return webRequest;
    }
}
