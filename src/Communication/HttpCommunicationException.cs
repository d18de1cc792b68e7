using System;

namespace Com.HP.App.Device.Communication
{
    public class HttpCommunicationException : Exception
    {
        public HttpCommunicationException(HttpResponse response)
            : base(string.Format("HTTP response {0}", response.ResponseCode))
        {
            Response = response;
        }

        public HttpResponse Response { get; private set; }
    }
}
