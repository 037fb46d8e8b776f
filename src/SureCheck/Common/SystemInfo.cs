namespace SureCheck.Common
{
    public enum FamilyTypeEnumerator
    {
        Other,
        CommercialNoteBook
    }

    /// <summary>
    /// Facts about this machine.
    /// </summary>
    public class SystemInfo
    {
        public static SystemInfo Instance { get; } = new SystemInfo();

        public SystemInformation SystemInformation { get; } = new SystemInformation();
    }

    public class SystemInformation
    {
        /// <summary>
        /// The machine's product family: Other until a caller that knows the machine sets it.
        /// </summary>
        public FamilyTypeEnumerator FamilyType { get; set; } = FamilyTypeEnumerator.Other;
    }
}
