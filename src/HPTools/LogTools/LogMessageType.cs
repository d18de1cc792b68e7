namespace Com.HP.App.HPTools.LogTools
{
    public enum LogMessageType
    {
        Information,
        Error
    }
}
