using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace Com.HP.App.Device.Communication
{
    /// <summary>
    /// The network connection: requests go to http://{Address}:{TcpPort}{request.Uri}.
    /// </summary>
    public class HttpWebCommunication : IHttpCommunication
    {
        #region Private members
        private const string NeighbourTable = "/proc/net/arp";
        private readonly HttpClient m_client;
        #endregion

        #region Public members
        public HttpWebCommunication(List<string> addressList)
        {
            m_client = new HttpClient();
            AddressList = addressList;
            Address = addressList[0];
            TcpPort = 80;
        }

        public string Address { get; set; }

        public int TcpPort { get; set; }

        public DeviceConnectionType ConnectionType
        {
            get
            {
                return DeviceConnectionType.Network;
            }
        }

        public string PrintQueueFriendlyName { get; set; }

        public string PrintQueueDriverName { get; set; }

        public string PortName { get; set; }

        public List<string> AddressList { get; private set; }

        public string MacAddress { get; set; }

        public HttpResponse HttpGetRequest(HttpRequest request)
        {
            return SendRequest(request, HttpRequest.MethodFilter.GET);
        }

        public HttpResponse HttpPostRequest(HttpRequest request)
        {
            return SendWriteRequest(request, HttpRequest.MethodFilter.POST);
        }

        public HttpResponse HttpPutRequest(HttpRequest request)
        {
            return SendWriteRequest(request, HttpRequest.MethodFilter.PUT);
        }

        public HttpResponse HttpDeleteRequest(HttpRequest request)
        {
            return SendWriteRequest(request, HttpRequest.MethodFilter.DELETE);
        }

        /// <summary>
        /// One GET a request, in order. Where the device can't be reached the list holds only
        /// that "904" response.
        /// </summary>
        public List<HttpResponse> MultipleHttpGetRequests(List<HttpRequest> requests)
        {
            List<HttpResponse> result = new List<HttpResponse>();

            foreach (HttpRequest request in requests)
            {
                HttpResponse response = HttpGetRequest(request);
                if (response.ResponseCode.Equals("904"))
                {
                    result = new List<HttpResponse>() { response };
                    break;
                }
                result.Add(response);
            }

            return result;
        }

        /// <summary>
        /// Finds the device again by its MAC address in the system's neighbour table. The matching
        /// IP addresses become the address list, and requests go to the first of them.
        /// </summary>
        public bool DiscoverDevice()
        {
            bool result = false;
            string macAddress = NormaliseHardwareAddress(MacAddress);
            List<string> addresses = new List<string>();

            // Columns: IP address, HW type, Flags, HW address, Mask, Device; the first line is the header.
            foreach (string line in File.ReadLines(NeighbourTable).Skip(1))
            {
                string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 3 && NormaliseHardwareAddress(fields[3]).Equals(macAddress))
                {
                    addresses.Add(fields[0]);
                }
            }

            if (addresses.Count > 0)
            {
                AddressList = addresses;
                Address = addresses[0];
                result = true;
            }

            return result;
        }
        #endregion

        #region Private methods
        private static string NormaliseHardwareAddress(string hardwareAddress)
        {
            return new string(hardwareAddress.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        private HttpResponse SendWriteRequest(HttpRequest request, HttpRequest.MethodFilter defaultMethod)
        {
            return SendRequest(request, request.Method != HttpRequest.MethodFilter.GET ? request.Method : defaultMethod);
        }

        private HttpResponse SendRequest(HttpRequest request, HttpRequest.MethodFilter method)
        {
            HttpResponse result;
            string uri = string.Format("http://{0}:{1}{2}", Address, TcpPort, request.Uri);

            using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method.ToString()), uri))
            using (CancellationTokenSource timeout = new CancellationTokenSource(request.ConnectionTimeout))
            {
                if (request.Data != null)
                {
                    message.Content = new StringContent(request.Data, Encoding.UTF8, "text/xml");
                }
                if (request.Password != null)
                {
                    string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + request.Password));
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
                }

                try
                {
                    using (HttpResponseMessage response = m_client.Send(message, timeout.Token))
                    {
                        MemoryStream body = new MemoryStream();
                        response.Content.ReadAsStream().CopyTo(body);
                        result = new HttpResponse(((int)response.StatusCode).ToString(), body.ToArray());
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                {
                    // No connection, or a timeout: the device could not be reached.
                    result = new HttpResponse("904");
                }
            }

            return result;
        }
        #endregion
    }
}
