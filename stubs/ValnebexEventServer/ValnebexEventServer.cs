// Stand-in for a Valnebex Event Server: listens on a loopback TCP port and prints each message
// (the plug-in's bookmark XML) that a connection sends.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class ValnebexEventServer
{
    /// <summary>
    /// Accepts one connection and returns what it sent until it closed
    /// </summary>
    public static string Receive(TcpListener listener)
    {
        using (TcpClient client = listener.AcceptTcpClient())
        using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
        {
            return reader.ReadToEnd();
        }
    }

    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: ValnebexEventServer.exe <port>");
            return 2;
        }

        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:{0}", args[0]);
        while (true)
        {
            Console.WriteLine(Receive(listener));
        }
    }
}
