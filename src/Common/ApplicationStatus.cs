namespace TakeCareConnector.Common
{
    /// <summary>
    /// The state that the tray icon shows
    /// </summary>
    public enum ApplicationStatus
    {
        Normal,
        Listening,
        Busy,
        Error,
        Offline,
    }
}
