// Stand-in for the Nebula relay server, which can't be had here: a small working relay on 127.0.0.1
// that passes frames between the games in one room, in the format of src/Wire.cs.
//   dotnet run --project stubs/Relay -- [PORT]      (54661 when not given)
// A client's first frame is its hello; a wrong protocol, a second host in a room or a guest in a room
// with no host is rejected. Each line typed here goes to every client as a notice.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NebulaLamb;

int port = args.Length > 0 ? int.Parse(args[0]) : 54661;
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("Relay listening on 127.0.0.1:" + port);

new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        if (line.Trim().Length > 0) Member.Broadcast(new FrameBuilder(Wire.Notice).Text(line.Trim()).Build());
}) { IsBackground = true }.Start();

while (true)
{
    TcpClient tcp = listener.AcceptTcpClient();
    new Thread(() => new Member(tcp).Serve()) { IsBackground = true }.Start();
}

class Member
{
    static readonly object Gate = new object();
    static readonly List<Member> Everyone = new List<Member>();

    readonly TcpClient tcp;
    readonly Stream stream;
    byte id;
    byte role;
    string room;
    string name;
    ushort ping, fps;

    public Member(TcpClient tcp)
    {
        this.tcp = tcp;
        stream = tcp.GetStream();
    }

    public static void Broadcast(byte[] frame)
    {
        lock (Gate) foreach (Member member in Everyone) member.Write(frame);
    }

    public void Serve()
    {
        try
        {
            byte[] hello = Read();
            if (hello[0] != Wire.Hello) throw new InvalidDataException("the first frame is not a hello");
            if (!Join(new FrameParser(hello, 1))) return;
            while (true)
            {
                byte[] body = Read();
                var parser = new FrameParser(body, 1);
                switch (body[0])
                {
                    case Wire.Send:
                        byte target = parser.U8();
                        byte[] deliver = new FrameBuilder(Wire.Deliver).U8(id).Raw(body, 2, body.Length - 2).Build();
                        lock (Gate)
                            foreach (Member other in Everyone.Where(m => m.room == room && m != this && (target == 0 || m.id == target)))
                                other.Write(deliver);
                        break;
                    case Wire.Ping:
                        Write(new FrameBuilder(Wire.Pong).U64(parser.U64()).Build());
                        break;
                    case Wire.Stats:
                        ping = parser.U16();
                        fps = parser.U16();
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException || e is InvalidDataException) { }
        finally
        {
            Leave();
            tcp.Close();
        }
    }

    /// <summary>Checks the hello; a member gets its id and the room, and the others hear of it.</summary>
    bool Join(FrameParser hello)
    {
        ushort protocol = hello.U16();
        string wanted = hello.Text();
        byte wantedRole = hello.U8();
        string wantedName = hello.Text();
        string version = hello.Text();
        ulong steamId = hello.U64();
        lock (Gate)
        {
            List<Member> members = Everyone.Where(m => m.room == wanted).ToList();
            Member host = members.FirstOrDefault(m => m.role == Wire.RoleHost);
            string reason = protocol != Wire.Protocol ? "The relay speaks protocol " + Wire.Protocol + ", not " + protocol + "."
                : wantedRole == Wire.RoleHost && host != null ? "Room " + wanted + " already has a host."
                : wantedRole != Wire.RoleHost && host == null ? "Room " + wanted + " has no host yet."
                : members.Count >= 255 ? "Room " + wanted + " is full." : null;
            if (reason != null)
            {
                Console.WriteLine("Rejected " + wantedName + ": " + reason);
                Write(new FrameBuilder(Wire.Reject).Text(reason).Build());
                return false;
            }

            id = (byte)Enumerable.Range(1, 255).First(n => members.All(m => m.id != n));
            role = wantedRole;
            room = wanted;
            name = wantedName;
            Everyone.Add(this);
            members.Add(this);
            host = host ?? this;
            var welcome = new FrameBuilder(Wire.Welcome).U8(id).U8(host.id).U8((byte)members.Count);
            foreach (Member member in members) welcome.U8(member.id).U8(member.role).Text(member.name);
            Write(welcome.Build());
            byte[] joined = new FrameBuilder(Wire.PeerJoined).U8(id).U8(role).Text(name).Build();
            foreach (Member other in members.Where(m => m != this)) other.Write(joined);
            Console.WriteLine(name + " joined room " + room + " as " + (role == Wire.RoleHost ? "host" : "guest") + " " + id + " (version " + version + ", Steam " + steamId + ")");
        }
        return true;
    }

    /// <summary>The others hear that a member left; when the host leaves, the room closes.</summary>
    void Leave()
    {
        lock (Gate)
        {
            if (!Everyone.Remove(this)) return;
            List<Member> others = Everyone.Where(m => m.room == room).ToList();
            Console.WriteLine(name + " left room " + room + " (last ping " + ping + " ms, " + fps + " fps)");
            if (role != Wire.RoleHost)
            {
                foreach (Member other in others) other.Write(new FrameBuilder(Wire.PeerLeft).U8(id).Build());
                return;
            }
            byte[] closed = new FrameBuilder(Wire.RoomClosed).Text("The host closed room " + room + ".").Build();
            foreach (Member other in others)
            {
                other.Write(closed);
                Everyone.Remove(other);
                other.tcp.Client.Shutdown(SocketShutdown.Send);
            }
        }
    }

    byte[] Read()
    {
        byte[] size = ReadExact(4);
        int length = BitConverter.ToInt32(size, 0);
        if (length <= 0 || length > Wire.MaxFrame) throw new InvalidDataException("bad frame length " + length);
        return ReadExact(length);
    }

    byte[] ReadExact(int count)
    {
        var buffer = new byte[count];
        for (int got = 0; got < count;)
        {
            int read = stream.Read(buffer, got, count - got);
            if (read <= 0) throw new EndOfStreamException();
            got += read;
        }
        return buffer;
    }

    void Write(byte[] frame)
    {
        try { lock (stream) stream.Write(frame, 0, frame.Length); }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
    }
}
