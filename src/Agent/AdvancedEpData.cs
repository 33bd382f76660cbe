namespace Agent
{
    /// <summary>
    /// Advanced endpoint data reported with the session host status in
    /// SessionHostInformation.AdvancedEp.
    /// </summary>
    public class AdvancedEpData
    {
    }
}
