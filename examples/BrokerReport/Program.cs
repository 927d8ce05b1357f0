// Prints a broker's users, queues, exchanges and queue bindings through its HTTP management API.
// Arguments: management URL (no trailing slash), user, password.
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using log4net.Config;
using Slingshot.HighAvailabilityMessaging.RabbitMQAPIClient;

BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
var client = new RabbitMQHTTPManagementClient(args[0], args[1], args[2]);
var error = client.TestConnection();
if (error != null)
{
    Console.WriteLine(error);
    return 1;
}

var nonAdministrators = client.GetListOfNonAdministratorUsers();
Console.WriteLine("Users (* = non-administrator):");
foreach (var user in client.GetListOfUsers())
{
    Console.WriteLine("  " + user + (nonAdministrators.Contains(user) ? " *" : ""));
}

var queues = client.GetQueues();
foreach (var (vhost, exchanges) in client.GetExchanges())
{
    Console.WriteLine("Vhost " + vhost);
    Console.WriteLine("  Queues: " + string.Join(", ", queues.GetValueOrDefault(vhost, new List<string>())));
    foreach (var exchange in exchanges)
    {
        Console.WriteLine("  Exchange " + exchange);
        // The client puts the vhost into the path as given, so "/" has to arrive as "%2F".
        foreach (var binding in client.GetExchangeSourceBindings(Uri.EscapeDataString(vhost), exchange, "queue"))
        {
            Console.WriteLine("    -> queue " + binding["queueName"] + " (routing key '" + binding["routingKey"] + "')");
        }
    }
}
return 0;
