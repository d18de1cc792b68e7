namespace Com.HP.App.Device.Communication
{
    public enum DeviceConnectionType
    {
        Network,
        USB
    }
}
