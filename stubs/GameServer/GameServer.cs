// Stand-in for the game server, which is not part of this project: it is not the server.
// dotnet run --project stubs/GameServer -- <port>
// Listens on 127.0.0.1:<port>, serves one client at a time and sends each whole packet back
// unchanged. A connection that opens with the handshake 0xc0 0xf1 is decrypted on arrival and
// encrypted on sending with the project's own CEncryptClient.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

class GameServer
{
    static void Main(string[] args)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on {0}", listener.LocalEndpoint);
        while (true)
        {
            using (Socket client = listener.AcceptSocket())
            {
                try
                {
                    Serve(client);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }

    static void Serve(Socket client)
    {
        Console.WriteLine("Client {0}", client.RemoteEndPoint);
        byte[] start = Read(client, 2, false);
        bool encrypt = start != null && start[0] == 0xc0 && start[1] == 0xf1;
        if (encrypt)
        {
            CEncryptClient.instance.Init();
            start = new byte[0];
        }
        while (start != null)
        {
            // The head: length including the head in bits 16 to 30, command in the low 16 bits.
            byte[] rest = Read(client, 4 - start.Length, encrypt);
            if (rest == null)
                break;
            byte[] head = start.Concat(rest).ToArray();
            start = new byte[0];
            int length = (head[0] & 0x7f) << 8 | head[1];
            byte[] message = Read(client, length - 4, encrypt);
            if (message == null)
                break;
            byte[] packet = head.Concat(message).ToArray();
            Console.WriteLine("Echo command {0}, length {1}", head[2] << 8 | head[3], length);
            client.Send(encrypt ? CEncryptClient.instance.SendEncrypt(packet, packet.Length, true) : packet);
        }
        Console.WriteLine("Client gone");
    }

    // Reads count bytes, decrypted in an encrypted session; null once the client has gone.
    static byte[] Read(Socket client, int count, bool encrypt)
    {
        byte[] buf = new byte[count];
        for (int got = 0; got < count; )
        {
            int n = client.Receive(buf, got, count - got, SocketFlags.None);
            if (n == 0)
                return null;
            got += n;
        }
        return encrypt ? CEncryptClient.instance.RecEncrypt(buf, count, true) : buf;
    }
}
