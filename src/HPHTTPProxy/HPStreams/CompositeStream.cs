using System;
using System.IO;
using System.Threading.Tasks;

namespace Com.HP.App.Device.HPHTTPProxy.HPStreams
{
    /// <summary>
    /// Writes raw data to an existing print port, a device file such as /dev/usb/lp0.
    /// </summary>
    public class CompositeStream : IDisposable
    {
        #region Private members
        private readonly FileStream m_stream;
        private readonly int m_timeout;
        #endregion

        #region Public members
        /// <param name="timeout">Milliseconds a write may take; -1 for no limit.</param>
        public CompositeStream(string portName, int timeout)
        {
            m_stream = new FileStream(portName, FileMode.Open, FileAccess.Write);
            m_timeout = timeout;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Task write = m_stream.WriteAsync(buffer, offset, count);
            if (!write.Wait(m_timeout))
            {
                throw new TimeoutException(string.Format("Write to {0} timed out", m_stream.Name));
            }
        }

        public void Dispose()
        {
            m_stream.Dispose();
        }
        #endregion
    }
}
