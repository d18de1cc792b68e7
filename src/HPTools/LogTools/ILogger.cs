namespace Com.HP.App.HPTools.LogTools
{
    /// <summary>
    /// Handed in by the caller of HPLEDMDevice; the library holds no implementation.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string message, LogMessageType type);
        void LogError(string message, LogMessageType type);
    }
}
