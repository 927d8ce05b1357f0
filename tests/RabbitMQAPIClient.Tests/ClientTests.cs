using System.Net;
using System.Net.Sockets;
using Slingshot.HighAvailabilityMessaging.RabbitMQAPIClient;
using Xunit;

namespace RabbitMQAPIClient.Tests
{
    public class ClientTests
    {
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TestConnectionToClosedPortReturnsMessage()
        {
            var client = new RabbitMQHTTPManagementClient("http://127.0.0.1:" + FreePort(), "guest", "guest");
            Assert.NotNull(client.TestConnection());
        }
    }
}
