/*
 * Checks the multicast DNS parser and query writer against messages built byte by byte by the
 * helpers below. Name writes length-prefixed labels, Record appends one resource record, and
 * Message puts a response header in front of the parts. Parse is expected to return the answers in
 * order, with targets lowercased, and to follow compression pointers. It should reject loops,
 * truncation and reserved label types, and skip queries, short messages and zero-TTL records.
 * Query writes a single question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PoolLabRecovery;
using Xunit;

public class DnsTests {
    /// <summary>
    /// Writes each dot-separated label as its length byte and ASCII text, then the zero root byte:
    /// "unit.local" gives 4 u n i t 5 l o c a l 0.
    /// </summary>
    static byte[] Name(string name) {
        var b = new List<byte>();
        foreach (string label in name.Split('.')) {
            b.Add((byte)label.Length);
            b.AddRange(Encoding.ASCII.GetBytes(label));
        }
        b.Add(0);
        return b.ToArray();
    }
    /// <summary>
    /// Type and data length fill only the low byte of their 16-bit fields, so both stay below 256;
    /// class and TTL are written big-endian in full, e.g. TTL 120 as 0 0 0 120.
    /// </summary>
    static byte[] Record(byte[] name, int type, int klass, uint ttl, byte[] data) {
        return name.Concat(new byte[] { 0, (byte)type, (byte)(klass >> 8), (byte)klass, (byte)(ttl >> 24), (byte)(ttl >> 16),
          (byte)(ttl >> 8), (byte)ttl, 0, (byte)data.Length }).Concat(data).ToArray();
    }
    // A response (flags 0x8400) whose header declares the given number of answers.
    static byte[] Message(int answers, params byte[][] body) {
        var header = new byte[] { 0, 0, 0x84, 0, 0, 0, 0, (byte)answers, 0, 0, 0, 0 };
        return body.Aggregate(header, (m, part) => m.Concat(part).ToArray());
    }
    static readonly byte[] Unit = { 10, 77, 0, 2 };

    [Fact]
    public void ReadsAddressPointerAndServiceRecords() {
        // Priority 0, weight 0, port 0x1f90 = 8080, then a mixed-case target, which Parse is
        // expected to return lowercased.
        byte[] srv = new byte[] { 0, 0, 0, 0, 0x1f, 0x90 }.Concat(Name("Unit.LOCAL")).ToArray();
        var records = Dns.Parse(Message(3,
          Record(Name("_http._tcp.local"), 12, 1, 120, Name("02:00:00:A1:B2:C3._http._tcp.local")),
          Record(Name("02:00:00:a1:b2:c3._http._tcp.local"), 33, 1, 120, srv),
          Record(Name("unit.local"), 1, 1, 120, Unit)));
        Assert.Equal(3, records.Count);
        Assert.Equal("02:00:00:a1:b2:c3._http._tcp.local", records[0].Target);
        Assert.Equal(8080, records[1].Port);
        Assert.Equal("unit.local", records[1].Target);
        Assert.Equal("10.77.0.2", records[2].Address.ToString());
    }

    [Fact]
    public void FollowsPointersAndResumesAtTheDeclaredLength() {
        // The PTR data points back at the first name, at offset 12, and is padded by two bytes.
        var records = Dns.Parse(Message(2,
          Record(Name("_http._tcp.local"), 12, 1, 120, new byte[] { 0xc0, 12, 0, 0 }),
          Record(new byte[] { 0xc0, 12 }, 1, 1, 120, Unit)));
        Assert.Equal("_http._tcp.local", records[0].Target);
        // Offset 12 is the first byte after the 12-byte header, so the second record's owner name
        // reuses the first name.
        Assert.Equal("_http._tcp.local", records[1].Name);
        Assert.Equal("10.77.0.2", records[1].Address.ToString());
    }

    [Fact]
    public void RejectsLoopsTruncationAndReservedLabels() {
        // A name at offset 12 that points to offset 12 points at itself, which must throw rather
        // than loop.
        Assert.Throws<InvalidDataException>(() => Dns.Parse(Message(1, Record(new byte[] { 0xc0, 12 }, 1, 1, 120, Unit))));
        byte[] whole = Message(1, Record(Name("unit.local"), 1, 1, 120, Unit));
        // Cutting two bytes leaves the A data shorter than its declared length of four.
        Assert.Throws<InvalidDataException>(() => Dns.Parse(whole.Take(whole.Length - 2).ToArray()));
        // Top bits 01 and 10 mark label types that are neither a plain length (00) nor a pointer
        // (11), and both must be rejected.
        foreach (byte top in new byte[] { 0x41, 0x81 }) {
            Assert.Throws<InvalidDataException>(() => Dns.Parse(Message(1, Record(new byte[] { top, 97, 0 }, 1, 1, 120, Unit))));
        }
    }

    [Fact]
    public void IgnoresQueriesAndShortMessages() {
        byte[] query = Message(1, Record(Name("unit.local"), 1, 1, 120, Unit));
        // Clearing the high bit of the flags turns the response into a query, which yields no
        // records.
        query[2] = 0;
        Assert.Empty(Dns.Parse(query));
        // Eleven bytes, one short of a full header.
        Assert.Empty(Dns.Parse(new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 1, 0, 0, 0 }));
    }

    [Fact]
    public void DropsGoodbyesButKeepsCacheFlushRecords() {
        // A TTL of zero announces that a record is gone, while class 0x8001 is IN with the
        // cache-flush bit set and still counts.
        var records = Dns.Parse(Message(2,
          Record(Name("gone.local"), 1, 1, 0, Unit),
          Record(Name("unit.local"), 1, 0x8001, 120, Unit)));
        Assert.Equal("unit.local", Assert.Single(records).Name);
    }

    [Fact]
    public void QueryWritesTheQuestion() {
        byte[] header = { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
        // The header declares one question, the trailing dot is dropped, and true sets the top bit
        // of the class, giving 128 1 rather than 0 1.
        Assert.Equal(header.Concat(Name("unit.local")).Concat(new byte[] { 0, 1, 128, 1 }), Dns.Query("unit.local.", 1, true));
        Assert.Equal(header.Concat(Name("_http._tcp.local")).Concat(new byte[] { 0, 12, 0, 1 }), Dns.Query("_http._tcp.local", 12, false));
        // An empty label between two dots and a 64-character label, one past the 63 a length byte
        // may hold, are both refused.
        Assert.Throws<ArgumentException>(() => Dns.Query("unit..local", 1, true));
        Assert.Throws<ArgumentException>(() => Dns.Query(new string('x', 64) + ".local", 1, true));
    }
}
