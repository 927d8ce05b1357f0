// Stand-in for the broker's HTTP management API: serves the definitions file (second argument)
// on the listen prefix (first argument) until the process is stopped.
using System;
using System.Threading;
using ManagementApi;

var server = new ManagementApiServer(args[1]);
server.Start(args[0]);
Console.WriteLine("Serving " + args[1] + " on " + args[0] + "; Ctrl+C stops.");
Thread.Sleep(Timeout.Infinite);
