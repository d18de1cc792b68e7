namespace Com.HP.HPXML.DD.LEDMObjects
{
    public class ProductStatus
    {
        public enum StatusCategory
        {
            ready,
            calibrating,
            unknown
        }
    }
}
