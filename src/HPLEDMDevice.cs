/*
 * Wraps one printer reached through an IHttpCommunication object and exposes its identity, status,
 * password handling and typed reads and writes of its LEDM data trees. Callers ask for a typed
 * tree object. The class loads the device's DiscoveryTree.xml once, uses it to find the URI for
 * that type, and sends the request through its own HTTP methods. Those methods attach the stored
 * password and, after a "904" reply, try to find the device again through TryConnect before
 * retrying once. Shared state (the discovery tree and its flag, cached product fields, password
 * and transport) is guarded by one ReaderWriterLock whose writer side each request takes with a
 * three-minute timeout. HttpCommunication must be set before most members are used, since they
 * read it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Com.HP.App.Device.Communication;
using Com.HP.App.Device.HPHTTPProxy.HPStreams;
using Com.HP.HPXML.DD.LEDMObjects;
using Com.HP.App.HPTools.LogTools;
using System.Net.Sockets;
using System.Threading;

namespace Com.HP.App.Device
{
    /// <summary>
    /// Each member that talks to the device takes the writer lock first, so requests from different
    /// threads run one at a time. ReaderWriterLock lets a thread that already holds the writer lock
    /// acquire it again, and each release undoes one acquisition. That is what lets
    /// TryDevicePassword and the reconnect path inside HttpGetRequest call the locked request
    /// methods without blocking themselves.
    /// </summary>
    public class HPLEDMDevice : IHPDevice
    {
        #region Private members

        /// <summary>
        /// Receives every lock-timeout and error message; the constructor stores it without a null
        /// check.
        /// </summary>
        private readonly ILogger m_logger;
        /// <summary>
        /// Only the writer side is used, so this behaves as a re-entrant mutex shared by the
        /// request methods and the HttpCommunication and DevicePassword setters.
        /// </summary>
        private ReaderWriterLock m_deviceReaderWriterLock;
        /// <summary>
        /// Milliseconds given to AcquireWriterLock; when they run out it throws
        /// ApplicationException, which each caller turns into a log entry and, for requests, a
        /// "904" result.
        /// </summary>
        private readonly int m_deviceReaderWriterLockTimeout;
        /// <summary>
        /// Transport for every request; null until the HttpCommunication setter succeeds.
        /// </summary>
        private IHttpCommunication m_httpCommunication;
        /// <summary>
        /// Parsed DiscoveryTree.xml, mapping each LEDM type to the URI where the device serves it.
        /// </summary>
        private hpLedmDiscoveryTree m_discoveryTree;
        /// <summary>
        /// Set true only after a 200 reply is parsed and never reset, so once loaded the tree stays
        /// cached for GetDiscoveryTree.
        /// </summary>
        private bool m_discoveryTreeRetrieved;
        /// <summary>
        /// The six cached product fields below use null to mean "not loaded yet"; a null field
        /// makes its getter fetch the whole product config again.
        /// </summary>
        private string m_makeAndModelBase;
        private string m_makeAndModel;
        private string m_makeAndModelFirmwareDownload;
        private string m_serialNumber;
        private string m_productNumber;
        private string m_serviceId;
        /// <summary>
        /// Stays null until a firmware date parses, and keeps the last good value after a failed
        /// parse.
        /// </summary>
        private DateTime? m_fwRevision;
        /// <summary>
        /// Attached by SetPassword to any request that carries no password of its own.
        /// </summary>
        private string m_devicePassword;
        #endregion

        #region Public members
        /// <summary>
        /// Only sets up logging and the lock; nothing contacts the device until a member is used.
        /// </summary>
        public HPLEDMDevice(ILogger logger)
        {
            m_logger = logger;
            m_deviceReaderWriterLock = new ReaderWriterLock();
            m_deviceReaderWriterLockTimeout = 180000; // 3 mins
            m_fwRevision = null;
        }

        public IHttpCommunication HttpCommunication
        {
            private get
            {
                return m_httpCommunication;
            }
            set
            {
                try
                {
                    // A timeout throws before the assignment, so the previous transport stays in
                    // place and the caller sees no exception, only the log entry.
                    m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);
                    m_httpCommunication = value;
                    // Every transport handed in is switched to TCP port 8080 here, replacing
                    // whatever port it held.
                    m_httpCommunication.TcpPort = 8080;
                    
                }
                catch (ApplicationException)
                {
                    m_logger.LogError("HttpCommunication, Device ReaderWriterLock timed out", LogMessageType.Error);
                }
                finally
                {
                    // Guards the release because the acquire may have timed out, and releasing a
                    // writer lock that is not held throws.
                    if (m_deviceReaderWriterLock.IsWriterLockHeld)
                    {
                        m_deviceReaderWriterLock.ReleaseWriterLock();
                    }
                }
            }
        }

        public bool IsNetworkConnected
        {
            get
            {
                bool result = true;

                // Only USB counts as not networked; every other connection type reads as network
                // connected.
                if (HttpCommunication.ConnectionType == DeviceConnectionType.USB)
                {
                    result = false;
                }

                return result;
            }
        }

        public string PrinterFriendlyName
        {
            get
            {
                return HttpCommunication.PrintQueueFriendlyName;
            }
        }

        public string PrinterDriverName
        {
            get
            {
                return HttpCommunication.PrintQueueDriverName;
            }
        }

        public string PortName
        {
            get
            {
                return HttpCommunication.PortName;
            }
        }

        public string Address
        {
            get
            {
                // Stays null when neither source yields an address.
                string result = null;
                HttpWebCommunication httpComm = HttpCommunication as HttpWebCommunication;
                if (httpComm != null)
                {
                    // The address that requests go to, which TryConnect may have moved along the list
                    result = httpComm.Address;
                }
                else if (HttpCommunication.AddressList != null &&
                    HttpCommunication.AddressList.Count > 0)
                {
                    // For transports other than HttpWebCommunication, the first list entry is
                    // used; a null or empty list gives null.
                    result = HttpCommunication.AddressList[0];
                }

                return result;
            }
        }

        public string MacAddress
        {
            get
            {
                return HttpCommunication.MacAddress;
            }
        }

        /// <summary>
        /// Reads the device's hardware address from the io config tree and stores it on the
        /// transport, so TryConnect can later take its DiscoverDevice path.
        /// </summary>
        public bool StoreMacAddress()
        {
            m_logger.LogInfo("Trying to retrieve device MAC address", LogMessageType.Information);
            bool result = false;
            HttpWebCommunication thisHttpComm = HttpCommunication as HttpWebCommunication;

            // The else branch is also taken when a MAC address is already stored, so a second call
            // returns false without asking the device.
            if (thisHttpComm != null &&
                string.IsNullOrEmpty(thisHttpComm.MacAddress))
            {
                try
                {
                    // GetLedmTreeObject throws rather than returning on a non-200 reply or an
                    // unknown tree type; both exception types are caught below, so the method
                    // reports false instead of failing.
                    hpLedmIoConfigDyn ioConfig = GetLedmTreeObject<hpLedmIoConfigDyn>();

                    if (ioConfig != null)
                    {
                        thisHttpComm.MacAddress = ioConfig.HardwareAddress;
                        result = true;
                    }
                }
                catch (HttpCommunicationException commException)
                {
                    HttpResponse httpResponse = commException.Response;
                    m_logger.LogError(String.Format("HttpCommunicationException response: {0}", httpResponse.ResponseCode), LogMessageType.Error);
                }
                catch (DiscoveryTreeException treeException)
                {
                    m_logger.LogError(String.Format("DiscoveryTreeException exception: {0}", treeException.Message), LogMessageType.Error);
                }
            }
            else
            {
                m_logger.LogInfo("Not a network-connected device, returning false", LogMessageType.Information);
            }

            return result;
        }

        /// <summary>
        /// All six string getters work alike: a null field triggers GetProductConfigInfo, which
        /// fills every field from one product config request, so reading MakeAndModel first also
        /// caches SerialNumber and the rest. Exceptions from that fetch reach the caller.
        /// </summary>
        public string MakeAndModelBase
        {
            get
            {
                if (m_makeAndModelBase == null)
                {
                    GetProductConfigInfo();
                }

                return m_makeAndModelBase;
            }
        }

        public string MakeAndModel
        {
            get
            {
                if (m_makeAndModel == null)
                {
                    GetProductConfigInfo();
                }

                return m_makeAndModel;
            }
        }

        public string MakeAndModelFirmwareDownload
        {
            get
            {
                if (m_makeAndModelFirmwareDownload == null)
                {
                    GetProductConfigInfo();
                }

                return m_makeAndModelFirmwareDownload;
            }
        }

        public string SerialNumber
        {
            get
            {
                if (m_serialNumber == null)
                {
                    GetProductConfigInfo();
                }

                return m_serialNumber;
            }
        }

        public string ProductNumber
        {
            get
            {
                if (m_productNumber == null)
                {
                    GetProductConfigInfo();
                }

                return m_productNumber;
            }
        }

        public string ServiceID
        {
            get
            {
                if (m_serviceId == null)
                {
                    GetProductConfigInfo();
                }

                return m_serviceId;
            }
        }

		/// <summary>
		/// Unlike the string getters, this fetches the product config on every read and refreshes
		/// the other cached fields as a side effect.
		/// </summary>
		public DateTime? FwRevision
        {
            get
            {
                GetProductConfigInfo();
                return m_fwRevision;
            }
        }

        public DeviceState DeviceState
        {
            get
            {
                // Error is returned for every first status other than ready.
                DeviceState result = DeviceState.Error;

                hpLedmProductStatusDyn prodStatusTree = GetLedmTreeObject<hpLedmProductStatusDyn>();
                List<ProductStatusDetails> entries = prodStatusTree.StatusEntryList;

                // Only the first status entry decides: [ready, X] gives Ready, [X, ready] gives
                // Error. An empty list makes the index throw ArgumentOutOfRangeException.
                if (entries[0].StatusCategory == ProductStatus.StatusCategory.ready)
                {
                    result = DeviceState.Ready;
                }

                return result;
            }
        }

        public bool IsDeviceFWUpdateReady
        {
            get
            {
                bool result = true;

                hpLedmProductStatusDyn prodStatusTree = GetLedmTreeObject<hpLedmProductStatusDyn>();
                List<ProductStatusDetails> entries = prodStatusTree.StatusEntryList;

                // Logs every category separated by spaces inside brackets; three entries a, b, c
                // appear as "[a b c]".
                m_logger.LogInfo(string.Format("StatusEntries: [{0}]", string.Join(" ", entries.ConvertAll<string>(x => x.StatusCategory.ToString()).ToArray())), LogMessageType.Error);
                // Only a first entry of calibrating blocks the update; any other first status
                // returns true.
                if (entries[0].StatusCategory == ProductStatus.StatusCategory.calibrating)
                {
                    result = false;
                }

                return result;
            }
        }
        public bool IsEPrintCapable
        {
            get
            {
                bool result = false;

                // The && keeps DoesInterfaceExist from running on a tree that never loaded, so a
                // failed tree fetch gives false instead of an exception.
                if (GetDiscoveryTree() && m_discoveryTree.DoesInterfaceExist<hpePrintManifest>())
                {
                    result = true;
                }

                return result;
            }
        }

        public string ePrintOptInUrl
        {
            get
            {
                return LedmEprintInterface.ePrintUrl;
            }
        }

        public string DevicePassword
        {
            // Private, so SetPassword is the only reader and the password never leaves the class.
            private get
            {
                return m_devicePassword;

            }
            set
            {
                try
                {
                    // A timeout leaves the previous password in place and only logs.
                    m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);
                    m_devicePassword = value;
                }
                catch (ApplicationException)
                {
                    m_logger.LogError("DevicePassword, Device ReaderWriterLock timed out", LogMessageType.Error);
                }
                finally
                {
                    if (m_deviceReaderWriterLock.IsWriterLockHeld)
                    {
                        m_deviceReaderWriterLock.ReleaseWriterLock();
                    }
                }
            }
        }

        /// <summary>
        /// Fetches the product config on each call; exceptions from GetLedmTreeObject pass to the
        /// caller.
        /// </summary>
        public bool IsDevicePasswordSet
        {
            get
            {
                hpLedmProductConfigDyn prodConfig = GetLedmTreeObject<hpLedmProductConfigDyn>();
                return prodConfig.PasswordSetModeEnabled;
            }
        }

        /// <summary>
        /// Tests a password by making a small write under it, keeps the password only if the device
        /// accepts it, and otherwise restores the one stored before.
        /// </summary>
        public bool TryDevicePassword(string passwd)
        {
            bool retValue = false;

            // This read happens before the lock and before the trial password is stored, so it
            // goes out with the previously stored password. The value is kept to undo the probe
            // write.
            hpLedmProductConfigDyn prodConfig = GetLedmTreeObject<hpLedmProductConfigDyn>();
            string originalContactPerson = prodConfig.ContactPerson;
            string previousPassword = m_devicePassword;
            try
            {
                // Holding the writer lock across the probe keeps other threads from sending
                // requests under the trial password; the nested request methods acquire it again
                // on this same thread.
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);
                // Built from the discovery tree alone rather than from device data, so only the
                // fields set below are meant to be sent.
                hpLedmProductConfigDyn testProdConfig = CreateLedmObject<hpLedmProductConfigDyn>();

                // Store off the passed in password in case we are successful; the previous one
                // is put back when the probe fails
                m_devicePassword = passwd; 

                // A throwaway contact name is written only to probe authorisation: a "401" reply
                // means the stored password was rejected, a "904" reply that the device could not
                // be reached, and any other code counts as accepted.
                testProdConfig.ContactPerson = "pwtry";
                HttpResponse httpResponse = SetLedmTreeObject(testProdConfig, SetType.Change);

                if (!httpResponse.ResponseCode.Equals("401") && !httpResponse.ResponseCode.Equals("904"))
                {
                    // After acceptance, the original contact name is written back under the same
                    // password; the reply to this second write is not checked.
                    testProdConfig.ContactPerson = originalContactPerson;
                    SetLedmTreeObject(testProdConfig, SetType.Change);
                    retValue = true;
                }
            }
            catch (Exception)
            {
                // Any exception lands here, not only a lock timeout, and leaves retValue false.
                m_logger.LogError("DevicePassword, Device ReaderWriterLock timed out", LogMessageType.Error);
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    // If the acquire itself timed out, m_devicePassword was never changed, so
                    // restoring it only inside the held-lock branch is enough.
                    if (!retValue)
                    {
                        m_devicePassword = previousPassword;
                    }
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }

            return retValue;
        }

        /// <summary>
        /// Sends bytes straight to the printer, over a TCP socket for networked devices or through
        /// a port stream for USB, with one reconnect attempt on a socket failure.
        /// </summary>
        public void SendRawDataToDevice(byte[] data, int tcpPort)
        {
            try
            {
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);
                // Read while holding the lock, so the connection type cannot change between this
                // check and the send.
                if (IsNetworkConnected)
                {
                    // Network Device

                    try
                    {
                        // Try sending the data...
                        SendDataUsingTcpClient(data, tcpPort);
                    }
                    catch (SocketException sex)
                    {
                        // ... didn't work, try to re-discover the device using the stored MAC address
                        if (TryConnect())
                        {
                            SendDataUsingTcpClient(data, tcpPort);
                        }
                        else
                        {
                            // Don't know what happened...
                            throw sex;
                        }
                    }
                }
                else
                {
                    // USB connected device
                    SendDataUsingUsbConnection(data);
                }
            }
            catch (ApplicationException)
            {
                m_logger.LogError("SendRawDataToDevice(), Device ReaderWriterLock timed out", LogMessageType.Error);
                // A lock timeout becomes an HttpCommunicationException carrying "904", the same
                // code the request methods use for an unreachable device; the finally block still
                // runs.
                throw new HttpCommunicationException(new HttpResponse("904"));
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Sends a GET with the stored password and retries it once after a successful reconnect
        /// when the reply is "904".
        /// </summary>
        public HttpResponse HttpGetRequest(HttpRequest request)
        {
            try
            {
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);

                // SetPassword changes the request object passed in, so the caller's request
                // carries the device password afterwards.
                SetPassword(request);
                
                // First try the request...
                HttpResponse result = HttpCommunication.HttpGetRequest(request);
                // Only "904" starts the reconnect; other codes such as "401" come back after a
                // single try.
                if (result.ResponseCode.Equals("904"))
                {
                    // ...if didn't work, try to re-discover the device using the stored MAC address
                    if (TryConnect())
                    {
                        // ...and retry the request
                        result = HttpCommunication.HttpGetRequest(request);
                    }
                }

                // The retry's reply is returned whatever its code, so a second "904" reaches the
                // caller.
                return result;
            }
            catch (ApplicationException)
            {
                m_logger.LogError("HttpGetRequest(), Device ReaderWriterLock timed out", LogMessageType.Error);
                // A lock timeout gives a made-up "904" response instead of an exception, so
                // callers see it as an unreachable device.
                return new HttpResponse("904");
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Sends several GETs in one transport call, with the same password handling and single
        /// reconnect retry as HttpGetRequest.
        /// </summary>
        public List<HttpResponse> MultipleHttpGetRequests(List<HttpRequest> requests)
        {
            try
            {
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);

                // Each request without its own password gets the device password before anything
                // is sent.
                requests.ForEach(request => SetPassword(request));

                // First try the requests...
                List<HttpResponse> results = HttpCommunication.MultipleHttpGetRequests(requests);
                // Retries only when the transport returned exactly one response and it is "904".
                // Three requests answered ["904","200","200"] go back unretried, and a null result
                // is returned as is.
                if (results != null &&
                    results.Count == 1 &&
                    results[0].ResponseCode.Equals("904"))
                {
                    // ...if didn't work, try to re-discover the device using the stored MAC address            
                    if (TryConnect())
                    {
                        // ...and retry the requests
                        results = HttpCommunication.MultipleHttpGetRequests(requests);
                    }
                }

                return results;
            }
            catch (ApplicationException)
            {
                m_logger.LogError("MultipleHttpGetRequests(), Device ReaderWriterLock timed out", LogMessageType.Error);
                // The timeout result is a one-element "904" list, the same shape that triggers the
                // retry above.
                return new List<HttpResponse>() { new HttpResponse("904") };
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Same password and single "904" retry pattern as HttpGetRequest, for POST.
        /// </summary>
        public HttpResponse HttpPostRequest(HttpRequest request)
        {
            try
            {
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);

                SetPassword(request);

                // First try the request...
                HttpResponse result = HttpCommunication.HttpPostRequest(request);
                if (result.ResponseCode.Equals("904"))
                {
                    // ...if didn't work, try to re-discover the device using the stored MAC address            
                    if (TryConnect())
                    {
                        // ...and retry the request
                        result = HttpCommunication.HttpPostRequest(request);
                    }
                }

                return result;
            }
            catch (ApplicationException)
            {
                m_logger.LogError("HttpPostRequest(), Device ReaderWriterLock timed out", LogMessageType.Error);
                return new HttpResponse("904");
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Same password and single "904" retry pattern as HttpGetRequest. Every SetLedmTreeObject
        /// call reaches the device through this method.
        /// </summary>
        public HttpResponse HttpPutRequest(HttpRequest request)
        {
            try
            {
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);

                SetPassword(request);

                // First try the request...
                HttpResponse result = HttpCommunication.HttpPutRequest(request);
                if (result.ResponseCode.Equals("904"))
                {
                    // ...if didn't work, try to re-discover the device using the stored MAC address            
                    if (TryConnect())
                    {
                        // ...and retry the request
                        result = HttpCommunication.HttpPutRequest(request);
                    }
                }

                return result;
            }
            catch (ApplicationException)
            {
                m_logger.LogError("HttpPutRequest(), Device ReaderWriterLock timed out", LogMessageType.Error);
                return new HttpResponse("904");
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Same password and single "904" retry pattern as HttpGetRequest, for DELETE.
        /// </summary>
        public HttpResponse HttpDeleteRequest(HttpRequest request)
        {
            try
            {
                m_deviceReaderWriterLock.AcquireWriterLock(m_deviceReaderWriterLockTimeout);

                SetPassword(request);

                // First try the request...
                HttpResponse result = HttpCommunication.HttpDeleteRequest(request);
                if (result.ResponseCode.Equals("904"))
                {
                    // ...if didn't work, try to re-discover the device using the stored MAC address            
                    if (TryConnect())
                    {
                        // ...and retry the request
                        result = HttpCommunication.HttpDeleteRequest(request);
                    }
                }

                return result;
            }
            catch (ApplicationException)
            {
                m_logger.LogError("HttpDeleteRequest(), Device ReaderWriterLock timed out", LogMessageType.Error);
                return new HttpResponse("904");
            }
            finally
            {
                if (m_deviceReaderWriterLock.IsWriterLockHeld)
                {
                    m_deviceReaderWriterLock.ReleaseWriterLock();
                }
            }
        }

        public T GetLedmTreeObject<T>() where T : LowEndDataModel, new()
        {
            // -1 is passed on unchanged into the request's ConnectionTimeout.
            return GetLedmTreeObject<T>(-1);
        }
        public T GetLedmTreeObject<T>(int timeout) where T : LowEndDataModel, new()
        {
            T result = default(T);

            // Loads the discovery tree on first use; the second check below decides whether that
            // worked.
            if (m_discoveryTreeRetrieved == false)
            {
                GetDiscoveryTree();
            }

            if (m_discoveryTreeRetrieved)
            {
                if (m_discoveryTree.DoesTreeExist<T>())
                {
                    string treeUri = m_discoveryTree.GetTreeUri<T>();
                    HttpRequest treeRequest = new HttpRequest(treeUri);
                    treeRequest.ConnectionTimeout = timeout;
                    // Goes through HttpGetRequest, so the password and the single reconnect retry
                    // apply to tree reads as well.
                    HttpResponse response = HttpGetRequest(treeRequest);

                    if (response.ResponseCode.Equals("200"))
                    {
                        // The raw reply bytes and the discovery tree are handed to T's
                        // constructor.
                        result = CreateLedmObject<T>(response.ResponseData);
                    }
                    else
                    {
                        // Any non-200 reply, including a "904" still failing after the retry,
                        // throws with the response so callers can read its code.
                        throw new HttpCommunicationException(response);
                    }
                }
                else
                {
                    throw new DiscoveryTreeException(string.Format("tree type, {0}, does not exist in DiscoveryTree", typeof(T).ToString()));
                }
            }
            else
            {
                throw new DiscoveryTreeException("Could not retrieve DiscoveryTree from device");
            }

            return result;
        }

        /// <summary>
        /// Chooses the Method value that SetLedmTreeObject puts on the request.
        /// </summary>
        public enum SetType
        {
            New,
            Change,
            Remove
        };

        public HttpResponse SetLedmTreeObject(LowEndDataModel ledmObj, SetType setMethod)
        {
            // -1 is passed on unchanged into the request's ConnectionTimeout.
            return SetLedmTreeObject(ledmObj, setMethod, -1);
        }

        public HttpResponse SetLedmTreeObject(LowEndDataModel ledmObj, SetType setMethod, int timeout)
        {
            HttpResponse result = null;

            if (ledmObj != null)
            {
                // Precondition: m_discoveryTree must already be loaded, because this method does
                // not fetch it. TryDevicePassword meets it by calling GetLedmTreeObject first.
                if (m_discoveryTree.DoesTreeExist(ledmObj.GetType()))
                {
                    // The URI is looked up by the type's short name, while the existence check
                    // above uses the Type itself.
                    string treeUri = m_discoveryTree.GetTreeUri(ledmObj.GetType().Name);
                    // The request body is the object's own XML.
                    string treeData = ledmObj.ExtractXmlData();

                    HttpRequest treeRequest = new HttpRequest(treeUri, treeData);
                    treeRequest.ConnectionTimeout = timeout;

                    // Switch on the type of SET to perform
                    switch (setMethod)
                    {
                        case SetType.Change:
                            treeRequest.Method = HttpRequest.MethodFilter.PUT;
                            result = HttpPutRequest(treeRequest);
                            break;
                        case SetType.New:
                            treeRequest.Method = HttpRequest.MethodFilter.POST;
                            result = HttpPutRequest(treeRequest);
                            break;
                        case SetType.Remove:
                            treeRequest.Method = HttpRequest.MethodFilter.DELETE;
                            result = HttpPutRequest(treeRequest);
                            break;
                    }
                }
                else
                {
                    throw new DiscoveryTreeException(string.Format("tree type, {0}, does not exist in DiscoveryTree", ledmObj.GetType().Name));
                }
            }
            else
            {
                // A null object is rejected before any network use.
                throw new MissingFieldException("ledmObj cannot be null");
            }

            return result;
        }

        /// <summary>
        /// Like GetLedmTreeObject, but fetches an interface manifest rather than a data tree.
        /// </summary>
        public T GetLedmInterfaceObject<T> () where T : LowEndDataModel, new()
        {
            return GetLedmInterfaceObject<T>(-1);
        }
        /// <summary>
        /// Same load, lookup and 200 check as GetLedmTreeObject, but the URI comes from
        /// GetInterfaceManifestUri and the existence check from DoesInterfaceExist.
        /// </summary>
        public T GetLedmInterfaceObject<T> (int timeout) where T : LowEndDataModel, new()
        {
            T result = default(T);

            if (m_discoveryTreeRetrieved == false)
            {
                GetDiscoveryTree();
            }

            if (m_discoveryTreeRetrieved)
            {
                if (m_discoveryTree.DoesInterfaceExist<T>())
                {
                    string interfaceUri = m_discoveryTree.GetInterfaceManifestUri<T>();
                    HttpRequest interfaceRequest = new HttpRequest(interfaceUri);
                    interfaceRequest.ConnectionTimeout = timeout;
                    HttpResponse response = HttpGetRequest(interfaceRequest);

                    if (response.ResponseCode.Equals("200"))
                    {
                        result = CreateLedmObject<T>(response.ResponseData);
                    }
                    else
                    {
                        throw new HttpCommunicationException(response);
                    }
                }
                else
                {
                    throw new DiscoveryTreeException(string.Format("tree type, {0}, does not exist in DiscoveryTree", typeof(T).ToString()));
                }
            }
            else
            {
                throw new DiscoveryTreeException("Could not retrieve DiscoveryTree from device");
            }

            return result;
        }

        /// <summary>
        /// Each read builds a new wrapper and fetches the ePrint manifest again. It throws when the
        /// device has no ePrint interface, while IsEPrintCapable answers the same question without
        /// throwing.
        /// </summary>
        public LedmEprintInterface LedmEprintInterface
        {
            get
            {
                return new LedmEprintInterface(this, GetLedmInterfaceObject<hpePrintManifest>(), m_logger);
            } 
        }

        #endregion

        #region Private methods
        /// <summary>
        /// Tries to reach the device again after a failure. With no MAC known, it walks the other
        /// addresses: for list [A, B, C] with A current, it tries B. If B's tree request fails with
        /// "904" it tries C, and if C answers 200 and the io config loads, the MAC is stored and
        /// the result is true. With a MAC known, it defers to the transport's DiscoverDevice.
        /// Transports other than HttpWebCommunication always give false.
        /// </summary>
        private bool TryConnect()
        {
            bool result = false;
            HttpWebCommunication httpComm = HttpCommunication as HttpWebCommunication;

            if (httpComm != null)
            {
                // Only null counts as missing here; an empty string goes to the DiscoverDevice
                // branch.
                if (httpComm.MacAddress == null)
                {
                    m_logger.LogInfo("MAC address is not exist in local device object, need to request it from device", LogMessageType.Error);
                    if (httpComm.AddressList != null && httpComm.AddressList.Count > 0)
                    {
                        foreach (string address in httpComm.AddressList)
                        {
                            // The current address is skipped because it is the one that just
                            // failed.
                            if (!address.Equals(httpComm.Address))
                            {
                                m_logger.LogInfo(
                                    String.Format("Attempting to use address: {0}", address),
                                    LogMessageType.Error);

                                // Address changes before the probe and is not restored, so after
                                // the loop it points at the last address tried, whether or not
                                // that address worked.
                                httpComm.Address = address;
                                try
                                {
                                    // GetDiscoveryTreeWithoutRetry throws on a non-200 reply
                                    // instead of returning false, so a failure arrives through the
                                    // catch below.
                                    if (GetDiscoveryTreeWithoutRetry())
                                    {
                                        m_logger.LogInfo(String.Format("Attempting to retrieve hpLedmIoConfigDyn tree: {0}", address), LogMessageType.Error);
                                        // This read goes through HttpGetRequest. Exceptions other
                                        // than HttpCommunicationException, such as
                                        // DiscoveryTreeException, leave TryConnect.
                                        hpLedmIoConfigDyn ioConfig = GetLedmTreeObject<hpLedmIoConfigDyn>();

                                        if (ioConfig != null)
                                        {
                                            m_logger.LogInfo(String.Format("hpLedmIoConfigDyn tree retrieved for address: {0}", address), LogMessageType.Error);
                                            m_logger.LogInfo(String.Format("Using MAC address: {0}", ioConfig.HardwareAddress), LogMessageType.Error);

                                            httpComm.MacAddress = ioConfig.HardwareAddress;
                                            result = true;
                                        }
                                    }
                                    else
                                    {
                                        m_logger.LogError(String.Format("Could not retrieve DiscoveryTree with address: {0}", address), LogMessageType.Error);
                                    }
                                    // The loop stops at the first address whose tree request
                                    // succeeds, whether or not the MAC was read.
                                    break;
                                }
                                catch (HttpCommunicationException hce)
                                {
                                    HttpResponse response = hce.Response;

                                    if (response != null)
                                    {
                                        if (!response.ResponseCode.Equals("904"))
                                        {
                                            // Any code other than "904" means the device answered
                                            // at this address (for example "401"), so the address
                                            // is kept and the connection counts as restored.
                                            result = true;
                                            break;
                                        }
                                        else
                                        {
                                            m_logger.LogError(String.Format("HttpCommunicationException using address: {0}", address), LogMessageType.Error);
                                            m_logger.LogError(String.Format("Response code: {0}", response.ResponseCode), LogMessageType.Error);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        m_logger.LogError("No address(es) to use to attempt connection", LogMessageType.Error);
                    }
                }
                else
                {
                    m_logger.LogInfo(String.Format("MAC address ({0}) valid, attempting to re-discover device", httpComm.MacAddress), LogMessageType.Error);
                    // With a MAC known the address list is not walked; the transport's own
                    // DiscoverDevice decides the result.
                    result = httpComm.DiscoverDevice();
                }

            }

            return result;
        } 
        /// <summary>
        /// The tree is fetched at most once. After a 200 reply the cached copy is reused; only the
        /// address loop in TryConnect fetches it again.
        /// </summary>
        private bool GetDiscoveryTree()
        {
            if (!m_discoveryTreeRetrieved)
            {
                // Goes through HttpGetRequest, so the password and the single reconnect retry
                // apply. A non-200 reply leaves the flag false, and the next caller asks again.
                HttpResponse response = HttpGetRequest(new HttpRequest(@"/DevMgmt/DiscoveryTree.xml"));
                if (response.ResponseCode.Equals("200"))
                {
                    m_discoveryTree = new hpLedmDiscoveryTree(response.ResponseData);
                    m_discoveryTreeRetrieved = true;
                }
            }

            return m_discoveryTreeRetrieved;
        }

        /// <summary>
        /// Unlike GetDiscoveryTree, this calls the communication object directly, so a failure is
        /// not retried through TryConnect, and it asks the device even when the tree is cached, so
        /// the address loop learns whether the new address answers. Any non-200 reply is turned
        /// into a "904" exception that the address loop catches.
        /// </summary>
        private bool GetDiscoveryTreeWithoutRetry()
        {
            HttpResponse response = HttpCommunication.HttpGetRequest(new HttpRequest(@"/DevMgmt/DiscoveryTree.xml"));
            if (response.ResponseCode.Equals("200"))
            {
                m_discoveryTree = new hpLedmDiscoveryTree(response.ResponseData);
                m_discoveryTreeRetrieved = true;
            } else
            {
                throw new HttpCommunicationException(new HttpResponse("904"));
            }

            // Reached only after a 200 reply, so the value here is true.
            return m_discoveryTreeRetrieved;
        }

        private T CreateLedmObject<T> () where T : LowEndDataModel
        {
            // Activator picks the constructor of T that takes only the discovery tree; a type
            // without one fails at run time with MissingMethodException.
            return (T)Activator.CreateInstance(typeof(T), m_discoveryTree);
        }
        private T CreateLedmObject<T>(byte[] treeData) where T : LowEndDataModel
        {
            // Requires a constructor of T taking the reply bytes and the discovery tree, in that
            // order.
            return (T)Activator.CreateInstance(typeof(T), treeData, m_discoveryTree);
        }
        private LowEndDataModel CreateLedmObject(Type treeType, byte[] treeData)
        {
            // Same as the generic overload, for a tree type known only at run time.
            return (LowEndDataModel)Activator.CreateInstance(treeType, treeData, m_discoveryTree);
        }

        /// <summary>
        /// One product config request fills all six cached strings. It overwrites any values cached
        /// before, including with nulls the device returns.
        /// </summary>
        private void GetProductConfigInfo()
        {
            hpLedmProductConfigDyn prodConfig = GetLedmTreeObject<hpLedmProductConfigDyn>();

            if (prodConfig != null)
            {
                m_makeAndModelBase = prodConfig.MakeAndModelBase;
                m_makeAndModel = prodConfig.MakeAndModel;
                m_makeAndModelFirmwareDownload = prodConfig.MakeAndModelFirmwareDownload;
                m_serialNumber = prodConfig.SerialNumber;
                m_serviceId = prodConfig.ServiceId;
                m_productNumber = prodConfig.ProductNumber;

                DateTime parsedDt;
                // DateTime.TryParse uses the current culture; an unparseable or null string leaves
                // m_fwRevision unchanged.
                if (DateTime.TryParse(prodConfig.FWVersionDate, out parsedDt))
                {
                    m_fwRevision = parsedDt;
                }
            }
        }

        private void SetPassword(HttpRequest request)
        {
            // A request that already carries a password keeps it; otherwise the device password,
            // possibly null, is attached.
            if (!request.PasswordSet)
            {
                request.Password = DevicePassword;
            }
        }

        private void SendDataUsingTcpClient(byte[] data, int tcpPort)
        {
            // The connection goes to Address, so a TryConnect that moves to another address or
            // changes the address list affects where the retry is sent.
            using (TcpClient tcpClient = new TcpClient(Address, tcpPort))
            {
                using (NetworkStream stream = tcpClient.GetStream())
                {
                    // The whole buffer is written in one call and no reply is read; disposing the
                    // stream and client closes the connection.
                    stream.Write(data, 0, data.Length);
                }
            }
        }

        private void SendDataUsingUsbConnection(byte[] data)
        {
            // Opened on the print queue's port name with -1 passed unchanged, and disposed right
            // after the single write.
            using (CompositeStream usbStream = new CompositeStream(PortName, -1))
            {
                usbStream.Write(data, 0, data.Length);
            }
        }
        #endregion
    }
}
