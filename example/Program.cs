using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using DallaZa;

// Pings the address given as first argument (the LAN broadcast by default) and prints each device
// that answers within about three seconds as "<ip> <name>".
if (args.Length > 0)
    IOTCastServices.IOT_CAST_ADDRESS = IPAddress.Parse(args[0]);

var found = new HashSet<string>();
var services = new IOTCastServices();
services.DeviceFound += (ip, name) =>
{
    if (!IOTCastServices.isLocalIPAddress(ip) && found.Add(ip + " " + name))
        Console.WriteLine(ip + " " + name);
};
// Pings again: answers to the constructor's ping may have come before the handler was attached.
services.sendPingPackages();
Thread.Sleep(3000);
services.unBind();
