namespace Com.HP.App.Device
{
    public interface IHPDevice
    {
        string Address { get; }
    }
}
