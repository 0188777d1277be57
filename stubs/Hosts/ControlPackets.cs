// Stand-in for the gateway tunnel's control-packet framing (as VpnProxySite reads and writes it):
// a 4-byte header (type 250, subtype, 16-bit big-endian payload length); JSON-RPC packets carry a
// compression byte (0 none, 2 zlib) before the body; bodies over 65535 bytes go out as fragments
// (subtype 8: inner subtype, compression byte, 32-bit count of bytes still to come, data).
using System.IO.Compression;
using System.Text;

namespace Hosts;

public static class ControlPackets
{
    public const byte Ctrl = 250, Ready = 0, Ping = 2, Pong = 3, Rules = 4, JsonRpc = 7, Fragment = 8;
    private const byte Uncompressed = 0, Zlib = 2;
    private const int MaxFragmentData = 65529;

    /// <summary>Reads one whole packet (header included); null at the end of the stream.</summary>
    public static async Task<byte[]> ReadAsync(Stream stream, CancellationToken token = default)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(stream, header, token))
            return null;
        var packet = new byte[4 + header[2] * 256 + header[3]];
        header.CopyTo(packet, 0);
        if (!await ReadExactAsync(stream, packet.AsMemory(4), token))
            return null;
        return packet;
    }

    private static async Task<bool> ReadExactAsync(Stream stream, Memory<byte> buffer, CancellationToken token)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer, token);
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    public static byte[] Simple(byte subtype) => [Ctrl, subtype, 0, 0];

    /// <summary>The packets (one, or fragments) that carry one JSON-RPC message.</summary>
    public static List<byte[]> FromJson(string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        byte compression = Uncompressed;
        if (body.Length > 100)
        {
            using var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
                z.Write(body);
            if (packed.Length < body.Length)
            {
                body = packed.ToArray();
                compression = Zlib;
            }
        }
        var packets = new List<byte[]>();
        if (body.Length + 1 <= 65535)
        {
            var p = new byte[5 + body.Length];
            (p[0], p[1], p[2], p[3], p[4]) = (Ctrl, JsonRpc, (byte)((body.Length + 1) >> 8), (byte)(body.Length + 1), compression);
            body.CopyTo(p, 5);
            packets.Add(p);
            return packets;
        }
        for (int offset = 0; offset < body.Length;)
        {
            int size = Math.Min(MaxFragmentData, body.Length - offset), remain = body.Length - offset - size;
            var p = new byte[10 + size];
            (p[0], p[1], p[2], p[3], p[4], p[5]) = (Ctrl, Fragment, (byte)((size + 6) >> 8), (byte)(size + 6), JsonRpc, compression);
            (p[6], p[7], p[8], p[9]) = ((byte)(remain >> 24), (byte)(remain >> 16), (byte)(remain >> 8), (byte)remain);
            Array.Copy(body, offset, p, 10, size);
            packets.Add(p);
            offset += size;
        }
        return packets;
    }

    /// <summary>
    /// One tunnel's packet stream: serialized writes, and a read loop that answers PING, reports
    /// READY and hands on every whole JSON-RPC message.
    /// </summary>
    public sealed class Link(Stream stream)
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public Task SendJsonAsync(string json) => WriteAsync(FromJson(json));

        public async Task WriteAsync(List<byte[]> packets)
        {
            await _writeLock.WaitAsync();
            try
            {
                foreach (var packet in packets)
                    await stream.WriteAsync(packet);
                await stream.FlushAsync();
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task RunAsync(Func<string, Task> onJson, Func<Task> onReady, CancellationToken token)
        {
            var reassembler = new Reassembler();
            byte[] packet;
            while ((packet = await ReadAsync(stream, token)) != null)
            {
                if (packet[0] != Ctrl)
                    continue;
                if (packet[1] == Ping)
                {
                    packet[1] = Pong;
                    await WriteAsync([packet]);
                }
                else if (packet[1] == Ready)
                    await onReady();
                else if (reassembler.Feed(packet) is { } json)
                    await onJson(json);
            }
        }
    }

    /// <summary>Collects JSON-RPC packets and fragments of one tunnel into whole messages.</summary>
    public sealed class Reassembler
    {
        private MemoryStream _fragments;
        private int _remaining;

        /// <summary>The JSON text once a message is whole, else null.</summary>
        public string Feed(byte[] packet)
        {
            if (packet.Length < 6 || packet[0] != Ctrl)
                return null;
            if (packet[1] == JsonRpc)
                return Decode(packet[4], packet.AsSpan(5));
            if (packet[1] != Fragment || packet.Length < 11 || packet[4] != JsonRpc)
                return null;
            int remain = (packet[6] << 24) | (packet[7] << 16) | (packet[8] << 8) | packet[9];
            if (_fragments == null || _remaining != remain + packet.Length - 10)
                _fragments = new MemoryStream();
            _fragments.Write(packet, 10, packet.Length - 10);
            _remaining = remain;
            if (remain != 0)
                return null;
            var whole = _fragments.ToArray();
            _fragments = null;
            return Decode(packet[5], whole);
        }

        private static string Decode(byte compression, ReadOnlySpan<byte> body)
        {
            if (compression == Uncompressed)
                return Encoding.UTF8.GetString(body);
            using var z = new ZLibStream(new MemoryStream(body.ToArray()), CompressionMode.Decompress);
            using var reader = new StreamReader(z, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
