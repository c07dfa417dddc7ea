/*
 * A WebClient that sets a 5000 millisecond timeout on each request it creates.
 */
using System;
using System.Net;

namespace WCFRestHelpPageGenerator
{
    class TimedWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            w.Timeout = 5000;
            return w;
        }
    }
}
