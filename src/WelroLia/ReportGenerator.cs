namespace WelroLia
{
    /// <summary>
    /// The report generator that ReportController holds; no action uses it yet.
    /// </summary>
    public class ReportGenerator
    {
        public static readonly ReportGenerator Singleton = new ReportGenerator();
    }
}
