namespace LORRIVEX.Comms.DeviceScanner
{
    /// <summary>
    /// External data structure for UDP datagrams. Serves
    /// to set up timers for resending (if not answered).
    /// </summary>
    internal class DatagramelementQueue {
        #region private data members

        #endregion private data members
        
        /// <summary>
        /// The raw bytes and the target are kept together so that an unanswered datagram can be
        /// resent unchanged.
        /// </summary>
        public byte[] Datagram{get; set;}
        public System.Net.EndPoint EndPoint{get;set;}
        #region public stuff
        #region public properties

        #endregion public properties
        #region public methods

        #endregion public methods
        #endregion public stuff
        #region private stuff
        #region private methods

        #endregion private methods
        #endregion private stuff
    }
}
