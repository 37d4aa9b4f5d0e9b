// Stand-in for CPE radio devices, which are hardware: plays COUNT devices against the APServer
// at SERVER_IP until it is stopped with Ctrl+C.
// dotnet run --project stubs/CpeDevice -- SERVER_IP COUNT [--changed-password N] [--plain-ap N]
//   --changed-password N: device N (from 1) keeps a changed admin password
//   --plain-ap N: device N is a plain AP (cpe=no)
using System.Net;
using CpeDevice;

IPAddress server = IPAddress.Parse(args[0]);
int count = int.Parse(args[1]);
int changedPassword = Option("--changed-password");
int plainAp = Option("--plain-ap");
for (int n = 1; n <= count; n++)
{
    Device device = new Device(server, n, n == changedPassword ? "changed" : "admin", n == plainAp ? "no" : "yes");
    device.Start();
    Console.WriteLine(device.Serial + " " + device.Mac + " -> " + server + ":" + Device.SERVER_PORT);
}
Thread.Sleep(Timeout.Infinite);

int Option(string name)
{
    int i = Array.IndexOf(args, name);
    return i >= 0 ? int.Parse(args[i + 1]) : 0;
}
