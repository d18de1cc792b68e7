namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// The manifest of the device's ePrint interface.
    /// </summary>
    public class hpePrintManifest : LowEndDataModel
    {
        #region Public members
        public hpePrintManifest()
        {
        }

        public hpePrintManifest(hpLedmDiscoveryTree tree) : base(tree)
        {
        }

        public hpePrintManifest(byte[] data, hpLedmDiscoveryTree tree) : base(data, tree)
        {
        }

        /// <summary>
        /// The manifest's first ResourceURI: the root of the ePrint interface.
        /// </summary>
        public string ResourceUri
        {
            get
            {
                return GetValue("ResourceURI");
            }
        }
        #endregion
    }
}
