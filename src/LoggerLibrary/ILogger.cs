namespace LoggerLibrary
{
    /// <summary>
    /// Receives the error and information messages of the driver's parts.
    /// </summary>
    public interface ILogger
    {
        void LogError(string error);
        void LogInfo(string info);
    }
}
