// Stand-in application server: hosts KBpCertaService on net.tcp so the library can be run here.
using System;
using System.ServiceModel;
using System.Threading;
using KBpCertaBD.ServiceReference;

namespace KBpCertaServer
{
    public static class Program
    {
        public static ServiceHost Start(int port)
        {
            ServiceHost host = new ServiceHost(typeof(KBpCertaService));
            host.AddServiceEndpoint(typeof(IKBpCertaWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKBpCertaWCF");
            host.Open();
            return host;
        }

        static void Main(string[] args)
        {
            ServiceHost host = Start(args.Length > 0 ? int.Parse(args[0]) : 8090);
            Console.WriteLine(host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
