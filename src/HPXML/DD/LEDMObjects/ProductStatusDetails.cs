using System;
using System.Linq;
using System.Xml.Linq;

namespace Com.HP.HPXML.DD.LEDMObjects
{
    /// <summary>
    /// One Status element of the product status.
    /// </summary>
    public class ProductStatusDetails
    {
        #region Public members
        internal ProductStatusDetails(XElement status)
        {
            string category = LowEndDataModel.FindElements(status, "StatusCategory").First().Value;
            ProductStatus.StatusCategory statusCategory;

            // A category that the enum does not name is read as unknown.
            if (Enum.TryParse(category, out statusCategory) && Enum.IsDefined(statusCategory))
            {
                StatusCategory = statusCategory;
            }
            else
            {
                StatusCategory = ProductStatus.StatusCategory.unknown;
            }
        }

        public ProductStatus.StatusCategory StatusCategory { get; private set; }
        #endregion
    }
}
