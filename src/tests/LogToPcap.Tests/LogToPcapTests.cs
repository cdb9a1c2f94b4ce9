/*
 * Runs the built log2pcap program as a child process on log files written into fresh temporary
 * folders, then reads the .pcap file it writes next to each log. Records checks the pcap global
 * header and splits the file into records. Udp checks each frame's IPv4 and UDP headers and
 * returns the port and payload, so each test asserts only on timestamps, MAC bytes, ports and
 * payload text.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace log2pcap.Tests
{
    // Each test runs log2pcap as a user does, as its own process, in a folder of its own.
    public class LogToPcapTests
    {
        static string Run(string dir, params string[] args)
        {
            // Only standard output is redirected, so the program's messages, such as errors and
            // skip notices, are what each test can search.
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "log2pcap.dll"));
            foreach(string arg in args)
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // Reading all output before WaitForExit keeps the child from blocking on a full pipe
            // while the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // writes the log as o.log into a new folder and converts it; returns the folder
        static string ConvertLog(string log, out string output, params string[] args)
        {
            string dir = Directory.CreateTempSubdirectory("log2pcap").FullName;
            File.WriteAllText(Path.Combine(dir, "o.log"), log);
            // The log name is added after any options, so options such as the one in Job4 come
            // first on the command line.
            output = Run(dir, args.Append("o.log").ToArray());
            return dir;
        }

        static uint U32(byte[] b, int pos) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(pos));

        // the records of a big-endian Ethernet pcap file
        static List<(uint Sec, uint Usec, byte[] Frame)> Records(string dir, string log = "o.log")
        {
            byte[] b = File.ReadAllBytes(Path.Combine(dir, log + ".pcap"));
            // The magic and version 2.4 are written big-endian, so the file must use big-endian
            // byte order.
            Assert.Equal(new byte[] { 0xa1, 0xb2, 0xc3, 0xd4, 0, 2, 0, 4 }, b[0..8]);
            // Offset 20 holds the link type, and 1 means Ethernet.
            Assert.Equal(1u, U32(b, 20));
            List<(uint, uint, byte[])> records = new List<(uint, uint, byte[])>();
            // Each record is a 16-byte header (seconds, microseconds, captured length, original
            // length) followed by the captured bytes, so the next record starts 16 plus the
            // captured length further on.
            for(int pos = 24; pos < b.Length; pos += 16 + (int)U32(b, pos + 8))
            {
                // The captured and original lengths must match, so no frame is truncated.
                Assert.Equal(U32(b, pos + 8), U32(b, pos + 12));
                records.Add((U32(b, pos), U32(b, pos + 4), b[(pos + 16)..(pos + 16 + (int)U32(b, pos + 8))]));
            }
            return records;
        }

        // checks the IPv4 and UDP headers of a frame; returns its port and payload
        static (int Port, byte[] Payload) Udp(byte[] frame)
        {
            // Bytes 12 and 13 give EtherType 0x0800 (IPv4), and 0x45 means version 4 with a
            // 20-byte header, so UDP starts at byte 34 and the payload at byte 42.
            Assert.Equal(new byte[] { 0x08, 0x00, 0x45 }, frame[12..15]);
            Assert.Equal(frame.Length - 14, frame[16] << 8 | frame[17]);
            Assert.Equal(17, frame[23]);
            Assert.Equal(new byte[] { 127, 0, 0, 1, 127, 0, 0, 1 }, frame[26..34]);
            // The ten 16-bit words of the IP header, including its checksum, are summed and folded
            // once; a correct checksum gives 0xffff.
            uint sum = 0;
            for(int i = 14; i < 34; i += 2)
                sum += (uint)(frame[i] << 8 | frame[i + 1]);
            Assert.Equal(0xffffu, (sum & 0xffff) + (sum >> 16));
            int port = frame[34] << 8 | frame[35];
            // The source and destination ports must be equal, so a single port identifies the
            // stream.
            Assert.Equal(port, frame[36] << 8 | frame[37]);
            Assert.Equal(frame.Length - 34, frame[38] << 8 | frame[39]);
            return (port, frame[42..]);
        }

        static string Text(byte[] payload) => Encoding.UTF8.GetString(payload);

        static (uint, uint, string) Hex((uint Sec, uint Usec, byte[] Frame) record) => (record.Sec, record.Usec, Convert.ToHexString(record.Frame));

        [Fact]
        public void Job1_ConvertsLogFile()
        {
            // The continuation line's leading spaces are stripped, and the trailing line break is
            // dropped from the payload.
            string dir = ConvertLog(" 12:0345:678:1 - first text\r\n      more\r\n", out _);
            var record = Records(dir).Single();
            Assert.Equal(12u * 3600 + 345, record.Sec);
            // The expected values fit milliseconds times 1000 plus the last field times 125: 678 *
            // 1000 + 1 * 125 = 678125.
            Assert.Equal(678125u, record.Usec);
            Assert.Equal(new byte[] { 0, 0x90, 0x33, 0, 0, 0, 0, 0x90, 0x33, 0, 0, 0 }, record.Frame[0..12]);
            var udp = Udp(record.Frame);
            Assert.Equal(4, udp.Port);
            // Each text payload starts with the byte 0x01.
            Assert.Equal("\u0001first text\r\nmore", Text(udp.Payload));
        }

        [Fact]
        public void Job2_DspTraces()
        {
            // The last trace has an odd number of hex digits, so it gives no record.
            string dir = ConvertLog(" 0:0001:000:0 - dsp-rx 0A0B\r\n 0:0001:000:0 - dsp5-tx 0C\r\n 0:0001:000:0 - dsp-tx ABC\r\n", out string output);
            var udps = Records(dir).Select(r => Udp(r.Frame)).ToList();
            Assert.Equal(2, udps.Count);
            Assert.Equal((50000, "0A0B"), (udps[0].Port, Convert.ToHexString(udps[0].Payload)));
            Assert.Equal((52000, "0C"), (udps[1].Port, Convert.ToHexString(udps[1].Payload)));
            Assert.Contains("skipping packet, which has an odd number of chars", output);
        }

        [Fact]
        public void Job3_EmbeddedPcapRecords()
        {
            // The hex of one record may run over several lines with a blank line in between:
            // 00000007 00000008 00000003 00000003 AABBCC gives seconds 7, microseconds 8 and three
            // bytes. The second record has too few bytes for a header.
            string dir = ConvertLog(" 0:0001:000:0 - PCAP\r\n\r\n      0000000700000008000000030000000\r\n      3AABBCC\r\n 0:0002:000:0 - PCAP\r\n      00\r\n", out string output);
            Assert.Equal((7u, 8u, "AABBCC"), Hex(Records(dir).Single()));
            Assert.Contains("skipping packet, which is too short", output);
        }

        [Fact]
        public void Job4_SrLeFixTurnsRecordHeaders()
        {
            // The option is written in mixed case, and the little-endian header 07000000 must come
            // out as seconds 7.
            string dir = ConvertLog(" 0:0001:000:0 - PCAP\r\n      07000000080000000300000003000000AABBCC\r\n", out _, "-sRlEfIx");
            Assert.Equal((7u, 8u, "AABBCC"), Hex(Records(dir).Single()));
        }

        [Fact]
        public void Job5_LongDebugMessageIsSplit()
        {
            // Forty indented lines of 1000 characters make a message too large for one record.
            string lines = string.Concat(Enumerable.Repeat("\r\n" + new string('x', 1000), 40));
            string dir = ConvertLog(" 0:0001:000:0 - big" + lines.Replace("\r\n", "\r\n      ") + "\r\n", out _);
            var payloads = Records(dir).Select(r => Text(Udp(r.Frame).Payload)).ToList();
            Assert.Equal(2, payloads.Count);
            Assert.StartsWith("\u0001big PART 1 of splitted debug\r\nxxx", payloads[0]);
            Assert.StartsWith("\u0001big PART 2 of splitted debug\r\nxxx", payloads[1]);
            // Part 1 without its 0x01 byte, joined to part 2 without its header line, must rebuild
            // the whole message.
            Assert.Equal("big PART 1 of splitted debug" + lines, payloads[0][1..] + payloads[1]["\u0001big PART 2 of splitted debug\r\n".Length..]);
        }

        [Fact]
        public void Job6_SeveralFilesAndWildcards()
        {
            string dir = Directory.CreateTempSubdirectory("log2pcap").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            File.WriteAllText(Path.Combine(dir, "logs", "a.txt"), " 0:0001:000:0 - a\r\n");
            File.WriteAllText(Path.Combine(dir, "b.log"), " 0:0001:000:0 - b\r\n");
            // The missing file is reported, and the files after it are still converted; each
            // output is written beside its input as name plus .pcap.
            string output = Run(dir, "logs/*.txt", "missing.log", "*.log");
            Assert.Contains("ERROR: file \"missing.log\" does not exist", output);
            Assert.Equal("\u0001a", Text(Udp(Records(dir, "logs/a.txt").Single().Frame).Payload));
            Assert.Equal("\u0001b", Text(Udp(Records(dir, "b.log").Single().Frame).Payload));
            // Running with no arguments prints usage text.
            Assert.Contains("Usage", Run(dir));
        }

        [Fact]
        public void AscomPrefixesGiveUnixTimeToMessagesAndPcapRecords()
        {
            string dir = ConvertLog("2012-10-30 13:00:59.954:1 - hello\r\n2012-10-30 13:00:59.954:1 -      more\r\n2012-10-30 13:01:00.000:2 - PCAP\r\n2012-10-30 13:01:00.000:2 -      FFFFFFFFFFFFFFFF0000000300000003AABBCC\r\n", out _);
            var records = Records(dir);
            // 1351602059 is 2012-10-30 13:00:59 UTC as Unix seconds; 954 ms and field 1 give
            // 954125.
            Assert.Equal((1351602059u, 954125u), (records[0].Sec, records[0].Usec));
            Assert.Equal("\u0001hello\r\nmore", Text(Udp(records[0].Frame).Payload));
            // The all-ones header times are replaced by the line's own time: 0 ms and field 2 give
            // 250 microseconds.
            Assert.Equal((1351602060u, 250u, "AABBCC"), Hex(records[1]));
        }

        [Fact]
        public void MacAddressAndTimeOfLinesBeforeFirstPrefix()
        {
            // The line before the first prefix takes the time of the first prefixed line, and its
            // MAC address is used as both addresses in later frames.
            string dir = ConvertLog("HANDSET REGISTER complete for [00-90-33-1C-60-99]\r\n 12:0345:678:1 - first text\r\n", out _);
            var records = Records(dir);
            Assert.Equal(2, records.Count);
            Assert.Equal((12u * 3600 + 345, 678125u), (records[0].Sec, records[0].Usec));
            Assert.Equal(new byte[] { 0, 0x90, 0x33, 0x1c, 0x60, 0x99, 0, 0x90, 0x33, 0x1c, 0x60, 0x99 }, records[1].Frame[0..12]);
            Assert.Equal("\u0001HANDSET REGISTER complete for [00-90-33-1C-60-99]", Text(Udp(records[0].Frame).Payload));
        }

        [Fact]
        public void ShortMessageBeforeBlankLine()
        {
            // A blank line ends the first message, so the next prefixed line starts a record of
            // its own.
            string dir = ConvertLog(" 1:0001:000:0 - ok\r\n\r\n 1:0002:000:0 - next\r\n", out _);
            Assert.Equal(new[] { "\u0001ok", "\u0001next" }, Records(dir).Select(r => Text(Udp(r.Frame).Payload)));
        }
    }
}
