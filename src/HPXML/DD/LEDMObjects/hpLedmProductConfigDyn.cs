namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// The device's product configuration: its identity, firmware date, password mode and contact person.
    /// </summary>
    public class hpLedmProductConfigDyn : LowEndDataModel
    {
        #region Public members
        public hpLedmProductConfigDyn()
        {
        }

        public hpLedmProductConfigDyn(hpLedmDiscoveryTree tree) : base(tree)
        {
        }

        public hpLedmProductConfigDyn(byte[] data, hpLedmDiscoveryTree tree) : base(data, tree)
        {
        }

        public string MakeAndModelBase
        {
            get
            {
                return GetValue("MakeAndModelBase");
            }
        }

        public string MakeAndModel
        {
            get
            {
                return GetValue("MakeAndModel");
            }
        }

        public string MakeAndModelFirmwareDownload
        {
            get
            {
                return GetValue("MakeAndModelFirmwareDownload");
            }
        }

        public string SerialNumber
        {
            get
            {
                return GetValue("SerialNumber");
            }
        }

        public string ServiceId
        {
            get
            {
                return GetValue("ServiceId");
            }
        }

        public string ProductNumber
        {
            get
            {
                return GetValue("ProductNumber");
            }
        }

        public string FWVersionDate
        {
            get
            {
                return GetValue("FWVersionDate");
            }
        }

        public bool PasswordSetModeEnabled
        {
            get
            {
                return "true".Equals(GetValue("PasswordSetModeEnabled"));
            }
        }

        public string ContactPerson
        {
            get
            {
                return GetValue("ContactPerson");
            }
            set
            {
                SetValue("ContactPerson", value);
            }
        }
        #endregion
    }
}
