/*
 * Runs the client against the in-process stub management server, started on a free loopback port
 * and loaded from the definitions.json placed next to the test assembly. The constructor starts
 * the server before the client is built, and Dispose stops it. The tests compare result values
 * against that file's contents, and they check how the client fails: empty or null results when
 * reads are refused with 401, and a WebException when a write is refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ManagementApi;
using Slingshot.HighAvailabilityMessaging.RabbitMQAPIClient;
using Xunit;

namespace RabbitMQAPIClient.Tests
{
    // Each test gets its own instance, so each runs against a fresh stand-in loaded from the shipped definitions.
    public class ClientTests : IDisposable
    {
        private readonly ManagementApiServer server;
        private readonly string url;
        private readonly RabbitMQHTTPManagementClient client;

        public ClientTests()
        {
            url = "http://127.0.0.1:" + FreePort();
            server = new ManagementApiServer(Path.Combine(AppContext.BaseDirectory, "definitions.json"));
            // HttpListener prefixes must end with "/", while the client is given the URL without
            // the trailing slash.
            server.Start(url + "/");
            client = new RabbitMQHTTPManagementClient(url, "guest", "guest");
        }

        public void Dispose()
        {
            server.Stop();
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port; the listener is stopped again
            // so the stub's HttpListener can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void TestConnectionIsNullOnSuccessAndAMessageOnAClosedPort()
        {
            Assert.Null(client.TestConnection());
            // The second FreePort call gives a port with nothing listening, so the connection
            // fails and TestConnection returns a message rather than throwing.
            Assert.NotNull(new RabbitMQHTTPManagementClient("http://127.0.0.1:" + FreePort(), "guest", "guest").TestConnection());
        }

        [Fact]
        public void WrongPasswordGivesThe401MessageEmptyReadsAndRefusedWrites()
        {
            var intruder = new RabbitMQHTTPManagementClient(url, "guest", "wrong");
            // The stub rejects the wrong password with 401, and TestConnection's message carries
            // that status code.
            Assert.Contains("401", intruder.TestConnection());
            Assert.Empty(intruder.GetListOfUsers());
            Assert.Empty(intruder.GetListOfNonAdministratorUsers());
            Assert.Null(intruder.GetChannelInfoz());
            // Even after a refused read, GetPermissions returns a dictionary whose "read" entry is
            // an empty string, so indexing it does not throw.
            Assert.Equal("", intruder.GetPermissions("sensor1", "devices")["read"]);
            Assert.Empty(intruder.GetQueues());
            Assert.Empty(intruder.GetExchanges());
            Assert.Empty(intruder.GetExchangeSourceBindings("%2F", "orders", "queue"));
            // A refused write surfaces as a WebException, and the next line uses the authenticated
            // client to check that no user was stored.
            Assert.Throws<WebException>(() => intruder.CreateUser("mallory", "secret", true));
            Assert.DoesNotContain("mallory", client.GetListOfUsers());
        }

        [Fact]
        public void UserListsAndChannels()
        {
            // The expected order is the order of the definitions file, because the stub lists
            // users in the order they are stored.
            Assert.Equal(new[] { "guest", "sensor1", "sensor2" }, client.GetListOfUsers());
            Assert.Equal(new[] { "sensor1", "sensor2" }, client.GetListOfNonAdministratorUsers());
            Assert.Contains("\"user\":\"sensor2\"", client.GetChannelInfoz());
        }

        [Fact]
        public void CreateUserAndDeleteUser()
        {
            client.CreateUser("ops", "ops-secret", true);
            client.CreateUser("sensor3", "sensor3-secret", false);
            client.DeleteUser("sensor1");
            // New users are appended after the existing ones, and removing sensor1 closes its gap:
            // guest, sensor2, then ops and sensor3 in the order they were created.
            Assert.Equal(new[] { "guest", "sensor2", "ops", "sensor3" }, client.GetListOfUsers());
            Assert.Equal(new[] { "sensor2", "sensor3" }, client.GetListOfNonAdministratorUsers());
        }

        [Fact]
        public void GetPermissionsGivesEmptyStringsWhereThereAreNone()
        {
            var perms = client.GetPermissions("sensor1", "devices");
            Assert.Equal(new[] { "^sensor1\\.", "^telemetry$", "^sensor1\\." }, new[] { perms["configure"], perms["write"], perms["read"] });
            // "%2F" is the escaped default vhost "/". The stub holds no permission for sensor2
            // there and answers 404, which the client turns into three empty strings.
            perms = client.GetPermissions("sensor2", "%2F");
            Assert.Equal(new[] { "", "", "" }, new[] { perms["configure"], perms["write"], perms["read"] });
        }

        [Fact]
        public void SetPermissions()
        {
            client.SetPermissions("sensor2", "devices", "^sensor2\\.", "^telemetry$", ".*");
            var perms = client.GetPermissions("sensor2", "devices");
            Assert.Equal(new[] { "^sensor2\\.", "^telemetry$", ".*" }, new[] { perms["configure"], perms["write"], perms["read"] });
        }

        [Fact]
        public void QueuesExistAndAreDeletedAndAMissingOneReturnsNormally()
        {
            var queues = client.GetQueues();
            // GetQueues keys its result by the unescaped vhost "/", while QueueExists and
            // DeleteQueue are given the escaped form "%2F".
            Assert.Equal(new[] { "orders", "audit" }, queues["/"]);
            Assert.Equal(new[] { "sensor1.commands", "sensor2.commands" }, queues["devices"]);
            Assert.True(client.QueueExists("%2F", "orders"));
            client.DeleteQueue("%2F", "orders");
            // The queue is already gone, so the stub answers 404 to this second delete; the test
            // only requires that the call does not throw.
            client.DeleteQueue("%2F", "orders");
            Assert.False(client.QueueExists("%2F", "orders"));
            Assert.Equal(new[] { "audit" }, client.GetQueues()["/"]);
        }

        [Fact]
        public void GetExchangesLeavesOutDefaultAndAmqAndDeleteExchangeTakesSlash()
        {
            Assert.Equal(new[] { "orders", "events" }, client.GetExchanges()["/"]);
            // DeleteExchange is given "/" unescaped, unlike DeleteQueue above.
            client.DeleteExchange("/", "events");
            client.DeleteExchange("devices", "telemetry");
            var exchanges = client.GetExchanges();
            Assert.Equal(new[] { "orders" }, exchanges["/"]);
            // The "devices" key is still present after its last listed exchange is deleted, and
            // its list is empty.
            Assert.Empty(exchanges["devices"]);
        }

        [Fact]
        public void GetExchangeSourceBindingsKeepsOnlyTheAskedType()
        {
            var queues = new Dictionary<string, string> { ["queueName"] = "orders", ["routingKey"] = "order.#" };
            var exchanges = new Dictionary<string, string> { ["queueName"] = "events", ["routingKey"] = "order.created" };
            // The stub returns every binding whose source is this exchange, so the filter by
            // destination type comes from the client. A binding to exchange "events" is still
            // reported under the key "queueName".
            Assert.Equal(new[] { queues }, client.GetExchangeSourceBindings("%2F", "orders", "queue"));
            Assert.Equal(new[] { exchanges }, client.GetExchangeSourceBindings("%2F", "orders", "exchange"));
        }
    }
}
