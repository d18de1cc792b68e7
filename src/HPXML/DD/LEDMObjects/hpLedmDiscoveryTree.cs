using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// The device's /DevMgmt/DiscoveryTree.xml: the resources (trees) and interfaces it serves, each
    /// with its URI and a type such as "ledm:hpLedmProductConfigDyn", whose part after the colon is
    /// the name of the class that reads it.
    /// </summary>
    public class hpLedmDiscoveryTree
    {
        #region Private members
        private readonly Dictionary<string, string> m_trees;
        private readonly Dictionary<string, string> m_interfaces;
        #endregion

        #region Public members
        public hpLedmDiscoveryTree(byte[] data)
        {
            XDocument document = LowEndDataModel.LoadDocument(data);
            m_trees = ReadResources(document, "SupportedTree");
            m_interfaces = ReadResources(document, "SupportedIfc");
        }

        public bool DoesTreeExist<T>()
        {
            return DoesTreeExist(typeof(T));
        }

        public bool DoesTreeExist(Type treeType)
        {
            return m_trees.ContainsKey(treeType.Name);
        }

        public string GetTreeUri<T>()
        {
            return GetTreeUri(typeof(T).Name);
        }

        public string GetTreeUri(string typeName)
        {
            string result;
            m_trees.TryGetValue(typeName, out result);
            return result;
        }

        public bool DoesInterfaceExist<T>()
        {
            return m_interfaces.ContainsKey(typeof(T).Name);
        }

        public string GetInterfaceManifestUri<T>()
        {
            string result;
            m_interfaces.TryGetValue(typeof(T).Name, out result);
            return result;
        }
        #endregion

        #region Private methods
        private static Dictionary<string, string> ReadResources(XDocument document, string resourceElement)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (XElement resource in LowEndDataModel.FindElements(document, resourceElement))
            {
                string resourceType = LowEndDataModel.FindElements(resource, "ResourceType").First().Value;
                string resourceUri = LowEndDataModel.FindElements(resource, "ResourceURI").First().Value;
                result[resourceType.Substring(resourceType.IndexOf(':') + 1)] = resourceUri;
            }

            return result;
        }
        #endregion
    }
}
