using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// Holds one resource's XML. Elements are found by local name, namespaces ignored.
    /// </summary>
    public abstract class LowEndDataModel
    {
        #region Private members
        private readonly XDocument m_document;
        #endregion

        #region Public members
        /// <summary>
        /// An empty resource, whose fields are set and then sent.
        /// </summary>
        protected LowEndDataModel()
        {
            m_document = new XDocument(new XElement(GetType().Name));
        }

        protected LowEndDataModel(hpLedmDiscoveryTree tree) : this()
        {
        }

        /// <summary>
        /// A resource read from the device.
        /// </summary>
        protected LowEndDataModel(byte[] data, hpLedmDiscoveryTree tree)
        {
            m_document = LoadDocument(data);
        }

        public string ExtractXmlData()
        {
            return m_document.ToString();
        }
        #endregion

        #region Protected and internal methods
        internal static XDocument LoadDocument(byte[] data)
        {
            return XDocument.Load(new MemoryStream(data));
        }

        internal static IEnumerable<XElement> FindElements(XContainer container, string localName)
        {
            return container.Descendants().Where(element => element.Name.LocalName == localName);
        }

        protected IEnumerable<XElement> FindElements(string localName)
        {
            return FindElements(m_document, localName);
        }

        protected string GetValue(string localName)
        {
            string result = null;
            XElement element = FindElements(localName).FirstOrDefault();

            if (element != null)
            {
                result = element.Value;
            }

            return result;
        }

        /// <summary>
        /// Sets the element of that name, adding it under the root where it is missing.
        /// </summary>
        protected void SetValue(string localName, string value)
        {
            XElement element = FindElements(localName).FirstOrDefault();

            if (element != null)
            {
                element.Value = value;
            }
            else
            {
                m_document.Root.Add(new XElement(localName, value));
            }
        }
        #endregion
    }
}
