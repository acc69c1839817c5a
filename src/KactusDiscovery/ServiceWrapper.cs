using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates a client channel of the contract T to the application server over a net.tcp
    /// session without security. The channel opens on its first call.
    /// </summary>
    public class ServiceWrapper<T>
    {
        /// <summary>
        /// The channel to the service, built by the constructor.
        /// </summary>
        public T Channel { get; private set; }

        /// <summary>
        /// baseAddress is the server's base address, such as net.tcp://localhost:8523/, and
        /// serviceName the service's name under it, such as KNmFnempWCF.
        /// </summary>
        public ServiceWrapper(string baseAddress, string serviceName)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress(new Uri(new Uri(baseAddress), serviceName));
            ChannelFactory<T> factory = new ChannelFactory<T>(binding, address);
            Channel = factory.CreateChannel();
        }
    }
}
