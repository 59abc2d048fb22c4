namespace LORRIVEX.Framework.CommunicationInterfaces
{
    /// <summary>
    /// How a command's CustomTimeout is applied to the configured response timeout. Only the two
    /// values its callers name are known.
    /// </summary>
    public enum CustomTimeoutStrategy
    {
        /// <summary>
        /// The custom timeout replaces the configured one.
        /// </summary>
        Override,

        /// <summary>
        /// The larger of the custom and the configured timeout is used.
        /// </summary>
        MaxOut
    }
}
