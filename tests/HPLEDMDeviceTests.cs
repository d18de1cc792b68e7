/*
 * Integration tests that check how the device class reads identity, status, settings and trees
 * from a local printer server and writes them back, and how it sends raw print data. Each test
 * starts a StandInPrinter inside a using block so the server is gone before the next test binds
 * the same port. The Connect helper wires a device to an HttpWebCommunication over the given
 * addresses, tried in list order. Tests that need no server build the communication or device
 * directly and check the failure codes and exceptions that reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Com.HP.App.Device.Communication;
using Com.HP.App.HPTools.LogTools;
using Com.HP.HPXML.DD.LEDMObjects;
using Printer;
using Xunit;

namespace Com.HP.App.Device.Tests
{
    /// <summary>
    /// Each test drives HPLEDMDevice through a real HttpWebCommunication against the stand-in printer
    /// on 127.0.0.1:8080. The port is fixed, so the tests stay in this one class and run in turn.
    /// </summary>
    public class HPLEDMDeviceTests
    {
        #region Helpers
        /// <summary>
        /// Throws away every message so that the tests produce no log output.
        /// </summary>
        private class NullLogger : ILogger
        {
            public void LogInfo(string message, LogMessageType type)
            {
            }

            public void LogError(string message, LogMessageType type)
            {
            }
        }

        /// <summary>
        /// Reports a USB connection and throws NotSupportedException on every HTTP call. A raw send
        /// through it can pass only if it writes to PortName without using HTTP.
        /// </summary>
        private class UsbCommunication : IHttpCommunication
        {
            public int TcpPort { get; set; }
            public DeviceConnectionType ConnectionType => DeviceConnectionType.USB;
            public string PrintQueueFriendlyName => null;
            public string PrintQueueDriverName => null;
            public string PortName { get; set; }
            public List<string> AddressList => null;
            public string MacAddress { get; set; }
            public HttpResponse HttpGetRequest(HttpRequest request) => throw new NotSupportedException();
            public HttpResponse HttpPostRequest(HttpRequest request) => throw new NotSupportedException();
            public HttpResponse HttpPutRequest(HttpRequest request) => throw new NotSupportedException();
            public HttpResponse HttpDeleteRequest(HttpRequest request) => throw new NotSupportedException();
            public List<HttpResponse> MultipleHttpGetRequests(List<HttpRequest> requests) => throw new NotSupportedException();
        }

        /// <summary>
        /// A resource type that the stand-in's discovery tree does not list.
        /// </summary>
        public class hpLedmConsumableConfigDyn : LowEndDataModel
        {
        }

        /// <summary>
        /// Port 9100 is passed only when a capture file path is given, and 0 otherwise. The server
        /// then writes raw jobs it receives into that file, where the tests read them back.
        /// </summary>
        private static StandInPrinter StartPrinter(string password = null, string rawOut = null)
        {
            return new StandInPrinter("127.0.0.1", password, rawOut != null ? 9100 : 0, rawOut);
        }

        /// <summary>
        /// No port or password is set here, so each test sets DevicePassword itself where the
        /// server needs one.
        /// </summary>
        private static HPLEDMDevice Connect(params string[] addresses)
        {
            HPLEDMDevice device = new HPLEDMDevice(new NullLogger());
            device.HttpCommunication = new HttpWebCommunication(addresses.ToList());
            return device;
        }

        /// <summary>
        /// Sends a ProductStatusDyn that holds a single Status entry, so the chosen category is the
        /// first entry the device reads. The PUT must answer "200" before the test checks any state
        /// that depends on it.
        /// </summary>
        private static void SetFirstStatus(HPLEDMDevice device, string category)
        {
            string status = string.Format("<ProductStatusDyn><Status><StatusCategory>{0}</StatusCategory></Status></ProductStatusDyn>", category);
            Assert.Equal("200", device.HttpPutRequest(new HttpRequest("/DevMgmt/ProductStatusDyn.xml", status)).ResponseCode);
        }

        private static string Text(HttpResponse response)
        {
            // Decodes the body as UTF-8 so that asserts can search the returned XML as text.
            return Encoding.UTF8.GetString(response.ResponseData);
        }
        #endregion

        #region One test a job
        [Fact]
        public void IdentityIsReadFromProductConfig()
        {
            using (StartPrinter())
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // Each property is read from the same product configuration. MakeAndModelBase
                // drops the model number and the firmware download name adds " Series".
                Assert.Equal("Stand-in Printer 100", device.MakeAndModel);
                Assert.Equal("Stand-in Printer", device.MakeAndModelBase);
                Assert.Equal("Stand-in Printer 100 Series", device.MakeAndModelFirmwareDownload);
                Assert.Equal("SN00000001", device.SerialNumber);
                Assert.Equal("PN-100", device.ProductNumber);
                Assert.Equal("20001", device.ServiceID);
                Assert.Equal(new DateTime(2026, 6, 1), device.FwRevision);
            }
        }

        [Fact]
        public void DeviceStateFollowsTheFirstStatusEntry()
        {
            using (StartPrinter())
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // A fresh server starts as Ready. After the first entry is set to "processing" the
                // device must report Error.
                Assert.Equal(DeviceState.Ready, device.DeviceState);
                SetFirstStatus(device, "processing");
                Assert.Equal(DeviceState.Error, device.DeviceState);
            }
        }

        [Fact]
        public void FirmwareUpdateIsNotReadyWhileCalibrating()
        {
            using (StartPrinter())
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // Firmware update is allowed until the first status entry becomes "calibrating".
                Assert.True(device.IsDeviceFWUpdateReady);
                SetFirstStatus(device, "calibrating");
                Assert.False(device.IsDeviceFWUpdateReady);
            }
        }

        [Fact]
        public void StoreMacAddressReadsTheHardwareAddressOnce()
        {
            using (StartPrinter())
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // The first call stores the hardware address read from the device and returns
                // true. A second call returns false because an address is already held.
                Assert.True(device.StoreMacAddress());
                Assert.Equal("02:00:00:00:00:01", device.MacAddress);
                Assert.False(device.StoreMacAddress());
            }
        }

        [Fact]
        public void EPrintUrlIsTheDeviceAddressAndTheManifestRoot()
        {
            using (StartPrinter())
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                Assert.True(device.IsEPrintCapable);
                // The URL is built from the bare device address, with no port, followed by the
                // manifest root "/ePrint/" that GetLedmInterfaceObject reads.
                Assert.Equal("http://127.0.0.1/ePrint/", device.ePrintOptInUrl);
            }
        }

        [Fact]
        public void TryDevicePasswordAcceptsOnlyTheRightPassword()
        {
            using (StartPrinter("secret"))
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // The server was started with a password, so the device must report one as set
                // before any password is tried.
                Assert.True(device.IsDevicePasswordSet);
                Assert.False(device.TryDevicePassword("wrong"));
                Assert.True(device.TryDevicePassword("secret"));
                // Reading the contact person works only after the right password has been
                // accepted.
                Assert.Equal("Office Manager", device.GetLedmTreeObject<hpLedmProductConfigDyn>().ContactPerson);

                // A rejected password leaves the accepted one in use.
                Assert.False(device.TryDevicePassword("wrong"));
                // The write still answers "200", which shows that the earlier wrong password did
                // not replace the accepted one.
                Assert.Equal("200", device.SetLedmTreeObject(device.GetLedmTreeObject<hpLedmProductConfigDyn>(), HPLEDMDevice.SetType.Change).ResponseCode);
            }
        }

        [Fact]
        public void SetLedmTreeObjectChangesRemovesAndRecreatesATree()
        {
            using (StartPrinter())
            {
                // Runs Change, then Remove, then New on one config object. Each step is checked by
                // reading the tree back, so the order matters.
                HPLEDMDevice device = Connect("127.0.0.1");
                hpLedmProductConfigDyn config = device.GetLedmTreeObject<hpLedmProductConfigDyn>();
                config.ContactPerson = "Front Desk";
                Assert.Equal("200", device.SetLedmTreeObject(config, HPLEDMDevice.SetType.Change).ResponseCode);
                Assert.Equal("Front Desk", device.GetLedmTreeObject<hpLedmProductConfigDyn>().ContactPerson);

                device.SetLedmTreeObject(config, HPLEDMDevice.SetType.Remove);
                // After Remove the tree read fails with an HttpCommunicationException that carries
                // the server's "404".
                HttpCommunicationException missing = Assert.Throws<HttpCommunicationException>(() => device.GetLedmTreeObject<hpLedmProductConfigDyn>());
                Assert.Equal("404", missing.Response.ResponseCode);

                // New recreates the tree from the same object, so values that were never edited,
                // such as the serial number, come back unchanged.
                device.SetLedmTreeObject(config, HPLEDMDevice.SetType.New);
                Assert.Equal("SN00000001", device.GetLedmTreeObject<hpLedmProductConfigDyn>().SerialNumber);
            }
        }

        [Fact]
        public void GetLedmInterfaceObjectReadsTheEPrintManifest()
        {
            using (StartPrinter())
            {
                Assert.Equal("/ePrint/", Connect("127.0.0.1").GetLedmInterfaceObject<hpePrintManifest>().ResourceUri);
            }
        }

        [Fact]
        public void HttpRequestsCarryTheDevicePassword()
        {
            using (StartPrinter("secret"))
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // Without a password the server refuses the write with "401". This is returned as
                // a response code, not as an exception.
                Assert.Equal("401", device.HttpPutRequest(new HttpRequest("/Notes/Note.xml", "<Note><Text>a</Text></Note>")).ResponseCode);

                device.DevicePassword = "secret";
                Assert.Equal("200", device.HttpPostRequest(new HttpRequest("/Notes/Note.xml", "<Note><Text>a</Text></Note>")).ResponseCode);
                Assert.Equal("200", device.HttpPutRequest(new HttpRequest("/Notes/Note.xml", "<Note><Text>b</Text></Note>")).ResponseCode);
                Assert.Contains("<Text>b</Text>", Text(device.HttpGetRequest(new HttpRequest("/Notes/Note.xml"))));

                // The responses come back in request order, so responses[0] is IoConfigDyn, which
                // holds the hardware address.
                List<HttpResponse> responses = device.MultipleHttpGetRequests(new List<HttpRequest>() { new HttpRequest("/IoMgmt/IoConfigDyn.xml"), new HttpRequest("/Notes/Note.xml") });
                Assert.Equal(new[] { "200", "200" }, responses.Select(response => response.ResponseCode));
                Assert.Contains("02:00:00:00:00:01", Text(responses[0]));

                Assert.Equal("200", device.HttpDeleteRequest(new HttpRequest("/Notes/Note.xml")).ResponseCode);
                // After the delete, a plain GET returns "404" as a response rather than throwing
                // as the tree reads do.
                Assert.Equal("404", device.HttpGetRequest(new HttpRequest("/Notes/Note.xml")).ResponseCode);
            }
        }

        [Fact]
        public void SendRawDataToDeviceOverTcp()
        {
            // The server appends each raw job to this temporary file.
            string rawOut = Path.GetTempFileName();
            byte[] data = Encoding.ASCII.GetBytes("%!PS raw job");

            using (StartPrinter(rawOut: rawOut))
            {
                // Both sends go to port 9100 on the server that owns the capture file.
                Connect("127.0.0.1").SendRawDataToDevice(data, 9100);

                // The first address is dead: the retry goes to the address that TryConnect found.
                Connect("127.0.0.2", "127.0.0.1").SendRawDataToDevice(data, 9100);
            }

            // Two sends of the same bytes, so the file must hold the data twice in a row.
            Assert.Equal(data.Concat(data), File.ReadAllBytes(rawOut));
        }

        [Fact]
        public void SendRawDataToDeviceOverUsb()
        {
            string port = Path.GetTempFileName();
            byte[] data = Encoding.ASCII.GetBytes("%!PS usb job");
            HPLEDMDevice device = new HPLEDMDevice(new NullLogger());
            device.HttpCommunication = new UsbCommunication() { PortName = port };

            // The port argument is passed, but the bytes are expected in the file named by
            // PortName.
            device.SendRawDataToDevice(data, 9100);

            Assert.Equal(data, File.ReadAllBytes(port));
        }

        [Fact]
        public void TryConnectMovesToTheNextAddressAndStoresTheMacAddress()
        {
            // This device is created before the server starts, so creating it needs no reachable
            // device. It reads the tree later, while the server is up.
            HPLEDMDevice cached = Connect("127.0.0.1", "127.0.0.2");
            using (StartPrinter())
            {
                // The dead address comes first, so the read passes only if the search moves on to
                // 127.0.0.1. The MAC address is stored along the way.
                HPLEDMDevice device = Connect("127.0.0.2", "127.0.0.1");
                Assert.Equal("SN00000001", device.GetLedmTreeObject<hpLedmProductConfigDyn>().SerialNumber);
                Assert.Equal("02:00:00:00:00:01", device.MacAddress);
                Assert.Equal("SN00000001", cached.GetLedmTreeObject<hpLedmProductConfigDyn>().SerialNumber);
            }

            // With the discovery tree cached and every address dead, the search ends with "904".
            HttpCommunicationException unreachable = Assert.Throws<HttpCommunicationException>(() => cached.GetLedmTreeObject<hpLedmProductConfigDyn>());
            Assert.Equal("904", unreachable.Response.ResponseCode);
        }
        #endregion

        #region Error paths
        [Fact]
        public void TreesTheDeviceDoesNotListThrowDiscoveryTreeException()
        {
            // With no server running, the discovery tree cannot be read, and this also ends in
            // DiscoveryTreeException.
            Assert.Throws<DiscoveryTreeException>(() => Connect("127.0.0.1").GetLedmTreeObject<hpLedmProductConfigDyn>());
            using (StartPrinter())
            {
                HPLEDMDevice device = Connect("127.0.0.1");
                // The server does not list these resources, so reads and writes fail before any
                // request is made for the resource itself.
                Assert.Throws<DiscoveryTreeException>(() => device.GetLedmTreeObject<hpLedmConsumableConfigDyn>());
                Assert.Throws<DiscoveryTreeException>(() => device.GetLedmInterfaceObject<hpLedmIoConfigDyn>());
                Assert.Throws<DiscoveryTreeException>(() => device.SetLedmTreeObject(new hpLedmConsumableConfigDyn(), HPLEDMDevice.SetType.Change));
                // A null object gives MissingFieldException rather than a discovery error.
                Assert.Throws<MissingFieldException>(() => device.SetLedmTreeObject(null, HPLEDMDevice.SetType.Change));
            }
        }

        [Fact]
        public void AnUnreachableDeviceAnswers904()
        {
            HttpWebCommunication communication = new HttpWebCommunication(new List<string>() { "127.0.0.1" });
            // No server is started, so port 8080 on this address does not answer.
            communication.TcpPort = 8080;

            Assert.Equal("904", communication.HttpGetRequest(new HttpRequest("/DevMgmt/DiscoveryTree.xml")).ResponseCode);
            List<HttpResponse> responses = communication.MultipleHttpGetRequests(new List<HttpRequest>() { new HttpRequest("/a.xml"), new HttpRequest("/b.xml") });
            // A batch of two requests to a dead device returns a single "904" response, not one
            // per request.
            Assert.Equal("904", Assert.Single(responses).ResponseCode);
        }

        [Fact]
        public void DiscoverDeviceMatchesTheMacAddressInTheNeighbourTable()
        {
            HttpWebCommunication communication = new HttpWebCommunication(new List<string>() { "127.0.0.2" });
            communication.MacAddress = "02-00-00-00-00-99";
            // A MAC address that matches no neighbour entry leaves discovery false.
            Assert.False(communication.DiscoverDevice());

            // Takes the first data row of the kernel's ARP table, skipping its header line. Column
            // 0 is the IP address and column 3 is the hardware address.
            string[] entry = File.ReadLines("/proc/net/arp").Skip(1).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)).FirstOrDefault();
            // An empty table skips the positive check, so only the negative case runs.
            if (entry != null)
            {
                communication.MacAddress = entry[3].Replace(':', '-').ToUpperInvariant();
                Assert.True(communication.DiscoverDevice());
                Assert.Equal(entry[0], communication.Address);
            }
        }

        [Fact]
        public void StatusCategoriesTheEnumDoesNotNameReadAsUnknown()
        {
            // Both entries use a namespace prefix. "calibrating" is a named category and "jammed"
            // is not.
            byte[] data = Encoding.UTF8.GetBytes("<s:ProductStatusDyn xmlns:s=\"urn:status\"><s:Status><s:StatusCategory>calibrating</s:StatusCategory></s:Status><s:Status><s:StatusCategory>jammed</s:StatusCategory></s:Status></s:ProductStatusDyn>");
            List<ProductStatusDetails> entries = new hpLedmProductStatusDyn(data, null).StatusEntryList;

            // Entries keep document order, and the category that is not named maps to unknown
            // instead of failing the parse.
            Assert.Equal(new[] { ProductStatus.StatusCategory.calibrating, ProductStatus.StatusCategory.unknown }, entries.Select(entry => entry.StatusCategory));
        }
        #endregion
    }
}
