namespace LORRIVEX.Framework.Communication
{
    /// <summary>
    /// State of a connection, as reported by ICommunication.ConnectionStateChanged.
    /// </summary>
    public enum ConnectionStateEnum
    {
        Open,
        Closed
    }
}
