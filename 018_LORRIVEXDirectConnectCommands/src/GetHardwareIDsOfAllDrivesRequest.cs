namespace LORRIVEX.Direct.Connect.Commands
{
    /// <summary>
    /// Get Hardware Ids of all drives
    /// </summary>
    public class GetHardwareIDsOfAllDrivesRequest : RequestCommandBase
    {
    }
}
