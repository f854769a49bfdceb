// Stand-in for the application's API port: the application (002_BelleLor) is WPF and does not run
// here. Serves the ETTAPI line protocol on 127.0.0.1, port 4877 unless one is given, by driving
// GarneNor's own classes over the FTDI stand-in, as the application would.
using BelleLorServer;
using System;
using System.Threading;

ThreadPool.SetMinThreads(64, 64);
var server = new clsApiServer(args.Length > 0 ? Convert.ToInt32(args[0]) : 4877) { Log = Console.WriteLine };
server.Start();
Console.WriteLine($"Listening on 127.0.0.1:{server.Port}; Ctrl+C stops");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
server.Stop();
