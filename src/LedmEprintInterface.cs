using Com.HP.App.HPTools.LogTools;
using Com.HP.HPXML.DD.LEDMObjects;

namespace Com.HP.App.Device
{
    public class LedmEprintInterface
    {
        #region Private members
        private readonly IHPDevice m_device;
        private readonly hpePrintManifest m_manifest;
        private readonly ILogger m_logger;
        #endregion

        #region Public members
        public LedmEprintInterface(IHPDevice device, hpePrintManifest manifest, ILogger logger)
        {
            m_device = device;
            m_manifest = manifest;
            m_logger = logger;
        }

        /// <summary>
        /// The device's ePrint page: the device address followed by the root of its ePrint interface.
        /// </summary>
        public string ePrintUrl
        {
            get
            {
                string result = "http://" + m_device.Address + m_manifest.ResourceUri;
                m_logger.LogInfo(string.Format("ePrint URL: {0}", result), LogMessageType.Information);
                return result;
            }
        }
        #endregion
    }
}
