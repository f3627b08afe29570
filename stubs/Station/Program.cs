// Stand-in for the line's stations: six test stations (port 12345) and the firmware station (port
// 12347), devices this machine lacks. It is not their software, only a plain peer that answers
// BLDCMaster's requests. Each local address and port that a connection arrives on is one station
// (on loopback 127.0.0.1 to 127.0.0.6 for ST1 to ST6, 127.0.0.7 for the firmware station), each
// with the states of its processes A and B. Requests and answers are framed as the program frames
// them: a 4-byte little-endian length, then that many bytes starting with a 4-byte head. Received
// files go under received/<address>_<port>/.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

const byte Ready = 0xA1, NotReady = 0xA2, NotRunning = 0xA3;
var states = new ConcurrentDictionary<string, byte[]>();

foreach (int port in new[] { 12345, 12347 })
{
    var listener = new TcpListener(IPAddress.Any, port);
    listener.Start();
    _ = Task.Run(async () =>
    {
        while (true)
        {
            TcpClient client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    });
}
Console.WriteLine("Stations listening on 12345 and 12347");
await Task.Delay(Timeout.Infinite);

void Serve(TcpClient client)
{
    var local = (IPEndPoint)client.Client.LocalEndPoint!;
    string station = local.Address + "_" + local.Port;
    byte[] state = states.GetOrAdd(station, _ => new[] { NotRunning, NotRunning });
    using NetworkStream stream = client.GetStream();
    try
    {
        var length = new byte[4];
        while (stream.ReadAtLeast(length, 4, throwOnEndOfStream: false) == 4)
        {
            var packet = new byte[BitConverter.ToInt32(length)];
            stream.ReadExactly(packet);
            byte[]? reply;
            lock (state)
                reply = Handle(station, state, packet);
            if (reply != null)
                stream.Write(BitConverter.GetBytes(reply.Length).Concat(reply).ToArray());
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"{station}: connection dropped: {e.Message}");
    }
    client.Close();
}

byte[]? Handle(string station, byte[] state, byte[] packet)
{
    string folder = Path.Combine("received", station);
    byte[] body = packet[4..];
    switch (Convert.ToHexString(packet, 0, 4))
    {
        case "B0FE1101":
            Console.WriteLine($"{station}: status A={state[0]:X2} B={state[1]:X2}");
            return new byte[] { 0xB0, 0xFE, 0x11, 0x02, state[0], state[1] };
        case "B0FEFF01":
            byte process = body[0];
            state[process - 1] = Ready;
            Console.WriteLine($"{station}: reset process {process}");
            return new byte[] { 0xB0, 0xFE, 0xFF, 0x02, process };
        case "B0FEAB01":
            Save(folder, "settings.ini", body);
            state[0] = state[1] = NotReady;
            Console.WriteLine($"{station}: settings saved, {body.Length} bytes");
            return new byte[] { 0xB0, 0xFE, 0xAB, 0x02 };
        case "B0FEDC01":
            string name = Path.GetFileName(Encoding.ASCII.GetString(body, 0, 50).TrimEnd('\0'));
            Save(folder, name, body[50..]);
            Console.WriteLine($"{station}: file {name} saved, {body.Length - 50} bytes");
            return new byte[] { 0xB0, 0xFE, 0xDC, 0x04 };
        case "B0FEF101":
            Save(folder, "download.ini", body);
            Console.WriteLine($"{station}: download settings saved, {body.Length} bytes");
            return new byte[] { 0xB0, 0xFE, 0xF1, 0x02 };
        default:
            Console.WriteLine($"{station}: unknown request {Convert.ToHexString(packet, 0, 4)}, not answered");
            return null;
    }
}

static void Save(string folder, string name, byte[] data)
{
    Directory.CreateDirectory(folder);
    File.WriteAllBytes(Path.Combine(folder, name), data);
}
