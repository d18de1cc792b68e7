using System.Collections.Generic;
using System.Linq;

namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// The device's status: one entry for each Status element, in order.
    /// </summary>
    public class hpLedmProductStatusDyn : LowEndDataModel
    {
        #region Public members
        public hpLedmProductStatusDyn()
        {
        }

        public hpLedmProductStatusDyn(hpLedmDiscoveryTree tree) : base(tree)
        {
        }

        public hpLedmProductStatusDyn(byte[] data, hpLedmDiscoveryTree tree) : base(data, tree)
        {
        }

        public List<ProductStatusDetails> StatusEntryList
        {
            get
            {
                return FindElements("Status").Select(status => new ProductStatusDetails(status)).ToList();
            }
        }
        #endregion
    }
}
