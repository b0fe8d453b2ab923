using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CymeTo.Service;

/// <summary>
/// A small DNS client that asks the given servers directly over sockets pinned by bind (to the
/// physical interface or to the tunnel), so resolution never follows the system resolver.
/// </summary>
internal static class NativePhysicalDns
{
    /// <summary>Global unicast only: no private, loopback, link-local, shared, documentation, multicast or reserved ranges.</summary>
    internal static bool Public(IPAddress address)
    {
        var b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
            return !(b[0] is 0 or 10 or 127 or >= 224 ||
                b[0] == 100 && (b[1] & 0xC0) == 64 || b[0] == 169 && b[1] == 254 ||
                b[0] == 172 && (b[1] & 0xF0) == 16 || b[0] == 192 && b[1] == 168 ||
                b[0] == 192 && b[1] == 0 && b[2] is 0 or 2 || b[0] == 198 && (b[1] & 0xFE) == 18 ||
                b[0] == 198 && b[1] == 51 && b[2] == 100 || b[0] == 203 && b[1] == 0 && b[2] == 113);
        return address.AddressFamily == AddressFamily.InterNetworkV6 && (b[0] & 0xE0) == 0x20 &&
            !(b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8);
    }

    /// <summary>A host name of letter-digit-hyphen labels, 1 to 63 characters each, 253 in all.</summary>
    internal static bool ValidName(string name) =>
        name.Length is >= 1 and <= 253 && name.Split('.').All(label => label.Length is >= 1 and <= 63 &&
            label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') && label[0] != '-' && label[^1] != '-');

    /// <summary>
    /// Asks each server in turn for A and AAAA records (UDP, then TCP when truncated) and returns
    /// the first non-empty answer, at most 16 distinct addresses with IPv4 first.
    /// </summary>
    internal static async Task<IPAddress[]> Resolve(string name, IReadOnlyList<IPAddress> servers, Action<Socket> bind,
        Action check, CancellationToken cancellation, int port = 53)
    {
        if (!ValidName(name) || servers.Count is < 1 or > 8) throw new SocketException((int)SocketError.HostNotFound);
        foreach (var server in servers)
        {
            var found = new List<IPAddress>();
            foreach (var type in new ushort[] { 1, 28 })
            {
                check();
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                timeout.CancelAfter(TimeSpan.FromSeconds(3));
                try { found.AddRange(await Query(name, type, new IPEndPoint(server, port), bind, timeout.Token)); }
                catch (Exception error) when (!cancellation.IsCancellationRequested &&
                    error is SocketException or OperationCanceledException or InvalidDataException or IOException) { }
                check();
            }
            var distinct = found.Distinct().Take(16).ToArray();
            if (distinct.Length != 0) return distinct;
        }
        throw new SocketException((int)SocketError.HostNotFound);
    }

    private static async Task<IPAddress[]> Query(string name, ushort type, IPEndPoint server, Action<Socket> bind, CancellationToken token)
    {
        var query = Build(name, type);
        using (var udp = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
        {
            bind(udp);
            await udp.SendToAsync(query, SocketFlags.None, server, token);
            var buffer = new byte[1232];
            while (true)
            {
                var received = await udp.ReceiveFromAsync(buffer, SocketFlags.None, server, token);
                // A datagram from elsewhere or for another query is ignored, not trusted.
                if (!server.Equals(received.RemoteEndPoint) || received.ReceivedBytes < 12 ||
                    BinaryPrimitives.ReadUInt16BigEndian(buffer) != BinaryPrimitives.ReadUInt16BigEndian(query)) continue;
                var answer = buffer[..received.ReceivedBytes];
                // TC: the answer did not fit, so it is asked again over TCP.
                if ((answer[2] & 0x02) == 0) return Parse(answer, query, type);
                break;
            }
        }
        using var tcp = new Socket(server.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        bind(tcp);
        await tcp.ConnectAsync(server, token);
        var framed = new byte[query.Length + 2];
        BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)query.Length);
        query.CopyTo(framed, 2);
        await tcp.SendAsync(framed, SocketFlags.None, token);
        var length = new byte[2];
        await Receive(tcp, length, token);
        var response = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
        await Receive(tcp, response, token);
        return Parse(response, query, type);
    }

    private static async Task Receive(Socket socket, byte[] buffer, CancellationToken token)
    {
        for (var read = 0; read < buffer.Length;)
        {
            var count = await socket.ReceiveAsync(buffer.AsMemory(read), SocketFlags.None, token);
            if (count == 0) throw new IOException("dns.closed");
            read += count;
        }
    }

    private static byte[] Build(string name, ushort type)
    {
        var query = new List<byte>(RandomNumberGenerator.GetBytes(2)) { 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
        foreach (var label in name.Split('.'))
        {
            query.Add((byte)label.Length);
            query.AddRange(Encoding.ASCII.GetBytes(label));
        }
        query.AddRange([0, (byte)(type >> 8), (byte)type, 0, 1]);
        return [.. query];
    }

    /// <summary>
    /// Checks that the response answers this query (id, QR, opcode, rcode, the same question) and
    /// collects the records of the asked type whose owner is the name or a CNAME it leads to.
    /// </summary>
    private static IPAddress[] Parse(byte[] response, byte[] query, ushort type)
    {
        if (response.Length < 12 || response[0] != query[0] || response[1] != query[1] ||
            (response[2] & 0x80) == 0 || (response[2] & 0x78) != 0) throw new InvalidDataException("dns.format");
        // RCODE 3 is NXDOMAIN, an answer with no addresses; any other failure is an error.
        var rcode = response[3] & 0x0F;
        if (rcode == 3) return [];
        if (rcode != 0 || BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(4)) != 1) throw new InvalidDataException("dns.format");
        var offset = 12;
        var question = ReadName(response, ref offset);
        var asked = 12;
        if (!question.Equals(ReadName(query, ref asked), StringComparison.OrdinalIgnoreCase) ||
            offset + 4 > response.Length || !response.AsSpan(offset, 4).SequenceEqual(query.AsSpan(query.Length - 4)))
            throw new InvalidDataException("dns.format");
        offset += 4;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { question };
        var addresses = new List<IPAddress>();
        var count = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(6));
        for (var index = 0; index < count; index++)
        {
            var owner = ReadName(response, ref offset);
            if (offset + 10 > response.Length) throw new InvalidDataException("dns.format");
            var recordType = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(offset));
            var length = BinaryPrimitives.ReadUInt16BigEndian(response.AsSpan(offset + 8));
            offset += 10;
            if (offset + length > response.Length) throw new InvalidDataException("dns.format");
            if (names.Contains(owner))
            {
                if (recordType == 5) { var target = offset; names.Add(ReadName(response, ref target)); }
                else if (recordType == type && length == (type == 1 ? 4 : 16)) addresses.Add(new IPAddress(response.AsSpan(offset, length)));
            }
            offset += length;
        }
        return [.. addresses];
    }

    private static string ReadName(byte[] message, ref int offset)
    {
        var labels = new List<string>();
        var position = offset;
        var jumped = false;
        // Compression pointers may only go backwards a bounded number of times, so a loop ends.
        for (var hops = 0; ; )
        {
            if (position >= message.Length) throw new InvalidDataException("dns.format");
            var length = message[position];
            if (length == 0) { if (!jumped) offset = position + 1; break; }
            if ((length & 0xC0) == 0xC0)
            {
                if (position + 1 >= message.Length || ++hops > 16) throw new InvalidDataException("dns.format");
                if (!jumped) offset = position + 2;
                jumped = true;
                position = ((length & 0x3F) << 8) | message[position + 1];
                continue;
            }
            if ((length & 0xC0) != 0 || position + 1 + length > message.Length) throw new InvalidDataException("dns.format");
            labels.Add(Encoding.ASCII.GetString(message, position + 1, length));
            position += 1 + length;
        }
        return string.Join('.', labels);
    }
}
