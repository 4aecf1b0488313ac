namespace ValreviaDiscovery
{
    using System.ServiceModel;

    /// <summary>
    /// Opens a channel of T to the application server at net.tcp://host:port/, on a NetTcpBinding
    /// without security. The contract requires sessions, which net.tcp provides.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string pStHost, string pStPuerto)
        {
            ChannelFactory<T> lFactory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + pStHost + ":" + pStPuerto + "/"));
            Channel = lFactory.CreateChannel();
        }

        /// <summary>
        /// The channel made by the constructor.
        /// </summary>
        public T Channel { get; private set; }
    }
}
