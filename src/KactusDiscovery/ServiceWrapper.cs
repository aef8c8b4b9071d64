using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Canal WCF hacia el servicio del contrato T en el servidor de aplicaciones Kactus
    /// </summary>
    /// <typeparam name="T">Contrato del servicio, su nombre sin la I inicial es el del servicio</typeparam>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        /// <param name="ip">IP del servidor</param>
        /// <param name="port">Puerto del servidor</param>
        public ServiceWrapper(string ip, string port)
        {
            var address = new EndpointAddress("net.tcp://" + ip + ":" + port + "/" + typeof(T).Name.Substring(1));
            // Security must match the host's binding, which also uses SecurityMode.None.
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), address).CreateChannel();
        }
    }
}
