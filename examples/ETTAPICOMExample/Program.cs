using System;
using System.IO;
using System.Linq;

// Does a COM client's part against the running application (or its stand-in, stubs/BelleLorServer):
// lists the devices, switches channels, waits for inhalation onsets and a TTL edge, saves the
// respiration data and resets.
var api = new ETTAPICOM.ETTAPICOM();
string port = args.Length > 0 ? args[0] : "4877";
if (!api.ConnectIPPort("127.0.0.1", port))
{
    Console.WriteLine($"Nobody answers on 127.0.0.1:{port}; start the application first.");
    return 1;
}
Console.WriteLine($"Connected to {api.IP}:{api.Port}, API {api.Version}");

int count = api.ScanDeviceList();
for (int i = 0; i < count; i++)
    Console.WriteLine($"Device {api.GetDeviceID(i)}: {api.GetDevice(i)}");

api.SetChannel(1, true);
api.SetChannel(1, false);
api.SetChannelTimed(2, 1500);
Console.WriteLine("Channel 1 opened and closed, channel 2 open for 1500 ms");

int onsets = 0;
api.InhalationOnsetEvent += (s, e) => Console.WriteLine($"Inhalation onset {++onsets}");
api.SubscribeToInhalationEvents(true, true);
for (int i = 0; i < 3; i++)
    api.WaitForInhalationEvent();
api.SubscribeToInhalationEvents(false, false);

api.TTLOnsetEvent += (s, e) => Console.WriteLine("TTL edge");
api.SubscribeToTTLEvents(true);
api.WaitForTTLEvent();
api.SubscribeToTTLEvents(false);

string folder = Path.Combine(Path.GetTempPath(), "ettapicom-example");
Directory.CreateDirectory(folder);
api.SaveRespirationData(folder);
var saved = new DirectoryInfo(folder).GetFiles().OrderBy(x => x.LastWriteTime).Last();
Console.WriteLine($"Saved {saved.FullName}: {File.ReadAllLines(saved.FullName).Length - 1} samples");

api.ResetState();
Console.WriteLine("Reset");
return 0;
