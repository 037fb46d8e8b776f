namespace WelroLia
{
    /// <summary>
    /// Event ids of the monitoring entries; each names the task that its entry triggers. 418 is
    /// MonitoringProcessor's own error entry, and SmartCheckError is the 419 that it logs for a
    /// failed storage check.
    /// </summary>
    public enum EventLoggerInstanceId : long
    {
        BatteryStatusError = 410,
        BHM1 = 411,
        BHM2 = 412,
        ABO = 413,
        BCF = 414,
        SmartCheckError = 419,
        LaunchUI = 420,
        ShowUI = 421
    }
}
