using System.Collections.Generic;

namespace Com.HP.App.Device.Communication
{
    public interface IHttpCommunication
    {
        int TcpPort { get; set; }
        DeviceConnectionType ConnectionType { get; }
        string PrintQueueFriendlyName { get; }
        string PrintQueueDriverName { get; }
        string PortName { get; }
        List<string> AddressList { get; }
        string MacAddress { get; set; }

        HttpResponse HttpGetRequest(HttpRequest request);
        HttpResponse HttpPostRequest(HttpRequest request);
        HttpResponse HttpPutRequest(HttpRequest request);
        HttpResponse HttpDeleteRequest(HttpRequest request);
        List<HttpResponse> MultipleHttpGetRequests(List<HttpRequest> requests);
    }
}
