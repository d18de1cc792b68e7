// A stand-in for an LEDM printer, not a device: it serves the XML resources under data/ over HTTP
// on port 8080 and appends the raw print data it is sent to a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Printer
{
    public class StandInPrinter : IDisposable
    {
        #region Private members
        private const string ProductConfigUri = "/DevMgmt/ProductConfigDyn.xml";
        private readonly Dictionary<string, XDocument> m_resources;
        private readonly string m_password;
        private readonly string m_rawOut;
        private readonly HttpListener m_listener;
        private readonly TcpListener m_rawListener;
        private readonly List<Thread> m_threads;
        #endregion

        #region Public members
        /// <param name="password">Where not null, writes need HTTP Basic credentials admin:password.</param>
        /// <param name="rawPort">Where above 0, a TCP port whose connections' bytes are appended to rawOut.</param>
        public StandInPrinter(string address, string password, int rawPort, string rawOut)
        {
            string dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
            m_resources = new Dictionary<string, XDocument>();
            foreach (string file in Directory.GetFiles(dataFolder, "*.xml", SearchOption.AllDirectories))
            {
                m_resources["/" + Path.GetRelativePath(dataFolder, file).Replace('\\', '/')] = XDocument.Load(file);
            }
            FindElement(m_resources[ProductConfigUri], "PasswordSetModeEnabled").Value = password != null ? "true" : "false";

            m_password = password;
            m_rawOut = rawOut;
            m_threads = new List<Thread>();
            m_listener = new HttpListener();
            m_listener.Prefixes.Add(string.Format("http://{0}:8080/", address));
            m_listener.Start();
            Run(m_listener.GetContext, Answer);
            if (rawPort > 0)
            {
                m_rawListener = new TcpListener(IPAddress.Parse(address), rawPort);
                m_rawListener.Start();
                Run(m_rawListener.AcceptTcpClient, Receive);
            }
        }

        /// <summary>
        /// Stops listening and waits until what was received has been handled.
        /// </summary>
        public void Dispose()
        {
            m_listener.Close();
            m_rawListener?.Stop();
            m_threads.ForEach(thread => thread.Join());
        }
        #endregion

        #region Private methods
        private static XElement FindElement(XDocument document, string localName)
        {
            return document.Descendants().FirstOrDefault(element => element.Name.LocalName == localName);
        }

        /// <summary>
        /// Accepts and handles one request or connection after another, on a thread of its own,
        /// until the listener is closed.
        /// </summary>
        private void Run<T>(Func<T> accept, Action<T> handle)
        {
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    T next;
                    try
                    {
                        next = accept();
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                        break;
                    }
                    handle(next);
                }
            });
            thread.Start();
            m_threads.Add(thread);
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string uri = request.Url.AbsolutePath;
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:" + m_password));
            byte[] body = new byte[0];
            XDocument held;
            m_resources.TryGetValue(uri, out held);

            context.Response.StatusCode = 200;
            if (request.HttpMethod == "GET")
            {
                if (held != null)
                {
                    body = Encoding.UTF8.GetBytes(held.ToString());
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            else if (m_password != null && request.Headers["Authorization"] != expected)
            {
                context.Response.StatusCode = 401;
            }
            else if (request.HttpMethod == "DELETE")
            {
                m_resources.Remove(uri);
            }
            else
            {
                // PUT and POST: each leaf element sent sets the held element of the same local name.
                XDocument sent = XDocument.Load(request.InputStream);
                if (held == null)
                {
                    m_resources[uri] = sent;
                }
                else
                {
                    foreach (XElement leaf in sent.Descendants().Where(element => !element.HasElements))
                    {
                        XElement target = FindElement(held, leaf.Name.LocalName);
                        if (target != null)
                        {
                            target.Value = leaf.Value;
                        }
                        else
                        {
                            held.Root.Add(new XElement(leaf.Name.LocalName, leaf.Value));
                        }
                    }
                }
            }

            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private void Receive(TcpClient client)
        {
            using (client)
            using (FileStream file = new FileStream(m_rawOut, FileMode.Append))
            {
                client.GetStream().CopyTo(file);
            }
        }
        #endregion
    }
}
