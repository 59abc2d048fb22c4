/*
 * Builds the transport for a communication interface: every call returns a new TCP client aimed at
 * the configured remote location and port number.
 */
using LORRIVEX.Framework.Communication;
using LORRIVEX.Framework.Communication.Tcp;
using System.Net;

namespace LORRIVEX.Framework.CommunicationInterfaces.Services.Interfaces
{
    public static class ICommunicationFactory
    {
        public static ICommunication GetICommunication(ICommunicationConfiguration configuration)
        {
            return new TcpComClient(new DnsEndPoint(configuration.RemoteLocation, configuration.PortNumber));
        }
    }
}
