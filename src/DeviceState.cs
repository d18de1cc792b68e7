namespace Com.HP.App.Device
{
    public enum DeviceState
    {
        Ready,
        Error
    }
}
