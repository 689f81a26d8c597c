/*
 * Wraps a WCF ServiceHost that exposes one contract over NetTcpBinding at one address. Create
 * builds the host and its endpoint, StartServiceHost opens it to take calls, and Dispose closes
 * it.
 */
using System;
using System.ServiceModel;

namespace Quavilor.SecondScreen.Wcf
{
    public sealed class NetTcpServiceHost : IDisposable
    {
        private ServiceHost serviceHost;

        public static NetTcpServiceHost Create(Uri address, Type serviceType, Type contractType)
        {
            var netTcpServiceHost = new NetTcpServiceHost { serviceHost = new ServiceHost(serviceType, address) };
            // The binding uses NetTcpBinding defaults, so clients must connect with a default
            // NetTcpBinding as well, as the tests do.
            netTcpServiceHost.serviceHost.AddServiceEndpoint(contractType, new NetTcpBinding(), address);
            return netTcpServiceHost;
        }

        public void StartServiceHost()
        {
            serviceHost.Open();
        }

        public void Dispose()
        {
            serviceHost.Close();
        }
    }
}
