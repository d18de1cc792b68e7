namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// The device's IO configuration.
    /// </summary>
    public class hpLedmIoConfigDyn : LowEndDataModel
    {
        #region Public members
        public hpLedmIoConfigDyn()
        {
        }

        public hpLedmIoConfigDyn(hpLedmDiscoveryTree tree) : base(tree)
        {
        }

        public hpLedmIoConfigDyn(byte[] data, hpLedmDiscoveryTree tree) : base(data, tree)
        {
        }

        public string HardwareAddress
        {
            get
            {
                return GetValue("HardwareAddress");
            }
        }
        #endregion
    }
}
