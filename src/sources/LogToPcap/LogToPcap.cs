/*
 * Converts text log files into libpcap capture files, one "<input>.pcap" per input. Main expands
 * arguments and wildcards and hands each file to TryParseLogFile, which reports errors without
 * stopping the other files. ParseLogFile writes the global header and groups log lines and their
 * indented continuation lines into entries. WritePacket turns each entry into one record (or
 * several for oversized debug text): raw hex dumps, embedded capture records, or text wrapped in a
 * synthetic Ethernet/IPv4/UDP frame. All header structs and the last timestamp are static and
 * shared, so ParseLogFile must allocate the header arrays before WritePacket runs.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;


namespace log2pcap
{
    
    /***************************************************************************************************/
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct PcapGlobalHeader
    {
        /// <summary>
        /// Classic 24-byte libpcap file header; with Pack = 1 there is no padding, so the
        /// marshalled bytes are exactly the file layout.
        /// </summary>
        public UInt32 magicNumber;
        public UInt16 versionMajor;
        public UInt16 versionMinor;
        public Int32 thisZone;
        public UInt32 sigFigs;
        public UInt32 snapLen;
        public UInt32 network;
    }
    
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct PcapPacketHeader
    {
        /// <summary>
        /// 16-byte per-record header: timestamp seconds and microseconds, then captured and
        /// original lengths.
        /// </summary>
        public UInt32 tsSec;
        public UInt32 tsUsec;
        public UInt32 inclLen;
        public UInt32 origLen;
    }
    
    /// <summary>
    /// 14-byte Ethernet header; ByValArray marshals each MAC inline as 6 bytes, so both arrays must
    /// exist with 6 elements before StructToByteArray is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct EthernetHeader
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
        public byte[] dstMac;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.U1)]
        public byte[] srcMac;
        public UInt16 type;
    }
    
    /// <summary>
    /// 20-byte IPv4 header without options; the Int16 fields hold values already converted to
    /// network order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct IpHeader
    {
        public byte verlen;
        public byte tos;
        public Int16 len;
        public Int16 id;
        public Int16 fragoff;
        public byte ttl;
        public byte proto;
        public Int16 chksum;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
        public byte[] src;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4, ArraySubType = UnmanagedType.U1)]
        public byte[] dst;
    }
    
    /// <summary>
    /// 8-byte UDP header; values are stored in network order before marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct UdpHeader
    {
        public UInt16 srcPort;
        public UInt16 dstPort;        
        public UInt16 len;
        public UInt16 chksum;
    }
    
    
    class log2pcap
    {
        
        /// <summary>
        /// Standard pcap magic; readers infer the file's byte order from how these four bytes
        /// appear.
        /// </summary>
        public static uint PCAP_MAGIC_NUMBER = 0xa1b2c3d4;
        public static ushort PCAP_VERSION_MAJOR = 2;
        public static ushort PCAP_VERSION_MINOR = 4;
        /// <summary>
        /// Link type 1 is Ethernet, matching the EthernetHeader written in front of every synthetic
        /// frame.
        /// </summary>
        public static uint PCAP_NETWORK = 1;
        
        /// <summary>
        /// Ports used for the synthetic frames: debug text goes to BELTARIX_UDP_PORT, "dsp-" hex
        /// dumps to 50000 and "dsp5-" dumps to 52000.
        /// </summary>
        public static ushort BELTARIX_UDP_PORT = 4;
        public static ushort AC_DSP_UDP_PORT = 50000;
        public static ushort AC_DSP5_UDP_PORT = 52000;
        public static byte BELTARIX_TYPE_DEBUG = 1;
        
        /// <summary>
        /// Group 1 matches the counter prefix "d{1,4}:dddd:ddd:d - " (last digit 0-7), group 2 the
        /// date prefix "yyyy-MM-dd HH:mm:ss.fff:d - "; either may start with spaces or dots.
        /// </summary>
        public static Regex regex = new Regex("^([ .]*[0-9]{1,4}:[0-9]{4}:[0-9]{3}:[0-7]{1} - )|([ .]*[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}\\.[0-9]{3}:[0-9]{1} - )");
        /// <summary>
        /// RightToLeft returns the last "-XX-XX-XX" run in a line, e.g. "-1C-60-99" from
        /// "[00-90-33-1C-60-99]".
        /// </summary>
        public static Regex regexMac = new Regex("(-[0-9a-fA-F]{2}){3}", RegexOptions.RightToLeft);
        //2012-10-30 13:00:59.954:1 - CTL PCAP P000115 80C0 80BA B60C T0CDD 01AE UCTL (OK)
        public static Regex regexAscomTime = new Regex("([0-9]{4})-([0-9]{2})-([0-9]{2}) ([0-9]{2}):([0-9]{2}):([0-9]{2})\\.([0-9]{3}):([0-9]{1})");
        
        public static PcapGlobalHeader gHeader = new PcapGlobalHeader();
        public static PcapPacketHeader pHeader = new PcapPacketHeader();
        public static EthernetHeader ethHeader = new EthernetHeader();
        public static IpHeader ipHeader = new IpHeader();
        public static UdpHeader udpHeader = new UdpHeader();
        
        /// <summary>
        /// Last parsed timestamp, kept already in network order; entries without a prefix reuse it,
        /// and it carries over between files.
        /// </summary>
        public static uint lastSec = 0;
        public static uint lastUSec = 0;
        
        /// <summary>
        /// Set by "-srlefix" anywhere on the command line and applied to every file.
        /// </summary>
        public static bool v6SRLittleEndianFix = false;
        
        static void Main(string[] args)
        {
            if(args.Length < 1)
            {
                Console.WriteLine("ERROR: invalid argument count! At least one argument is needed");
                Console.WriteLine("Usage: \"log2pcap.exe inputfile\"");
                Console.WriteLine("e.g.: \"log2pcap.exe log.txt\"");
                return;
            }
            // ugly, but probably the easiest way
            for(int i = 0; i < args.Length; i++)
            {
                if(args[i].ToLower() == "-srlefix")
                {
                    v6SRLittleEndianFix = true;
                    break;
                }
            }
            
            foreach(string arg in args)
            {
                if(arg.ToLower() == "-srlefix")
                {
                    continue;
                }
                
                // An argument holding "*." followed later by a dot is a wildcard, e.g.
                // "logs\*.txt" gives directory "logs\" and filter "*.txt"; "*.txt" alone searches
                // the current directory.
                int startIndex = arg.IndexOf("*.");
                int endIndex = arg.LastIndexOf(".");
                if(startIndex >= 0 && endIndex > startIndex)
                {
                    string startStr = arg.Substring(0, startIndex);
                    if(startStr == "")
                        startStr = Environment.CurrentDirectory;
                    string filter = arg.Substring(startIndex);
                    string[] filenames = Directory.GetFiles(startStr, filter);
                    
                    foreach(string filename in filenames)
                    {
                        TryParseLogFile(filename);
                    }                    
                }
                else
                {
                    TryParseLogFile(arg);
                }                
            }
        }
        
        /// <summary>
        /// Wraps one conversion so that a missing file or any exception only skips that file and
        /// Main continues with the next argument.
        /// </summary>
        private static void TryParseLogFile(string file)
        {
            if(!File.Exists(file))
            {
                Console.WriteLine("ERROR: file \"" + file + "\" does not exist");
                return;
            }
            
            try
            {
                Console.WriteLine("converting file \"" + file + "\"");
                ParseLogFile(file, file + ".pcap");
            }
            catch(Exception e)
            {
                Console.WriteLine("exception = \"" + e.Message + "\"\r\nstacktrace = \"" + e.StackTrace + "\"");
                if(e.InnerException != null)
                    Console.WriteLine("exception = \"" + e.InnerException.Message + "\"");
            }
        }
        
        private static void ParseLogFile(string src, string dst)
        {            
            StreamReader srcFile = File.OpenText(src);           
            // File.CreateText creates or truncates the output; only its underlying stream is used,
            // for binary writes.
            BinaryWriter bWriter = new BinaryWriter(File.CreateText(dst).BaseStream);
            
            // Fresh arrays per file reset MAC bytes 3-5 to zero, so a MAC learned in one log does
            // not carry into the next.
            ethHeader.dstMac = new byte[6];
            ethHeader.srcMac = new byte[6];
            ipHeader.src = new byte[4];
            ipHeader.dst = new byte[4];
            
            // HostToNetworkOrder stores every header field big-endian; because readers take the
            // order from the magic, all later lengths and timestamps are converted the same way.
            gHeader.magicNumber = unchecked((uint)IPAddress.HostToNetworkOrder((Int32)PCAP_MAGIC_NUMBER));
            gHeader.versionMajor = unchecked((ushort)IPAddress.HostToNetworkOrder((Int16)PCAP_VERSION_MAJOR));
            gHeader.versionMinor = unchecked((ushort)IPAddress.HostToNetworkOrder((Int16)PCAP_VERSION_MINOR));
            gHeader.thisZone = 0;                 /* gmt to local correction */
            gHeader.sigFigs = 0;                  /* accuracy of timestamps */
            // uint.MaxValue has the same bytes in either order, so it needs no conversion.
            gHeader.snapLen = uint.MaxValue;          /* max length saved portion of each pkt */
            gHeader.network = unchecked((uint)IPAddress.HostToNetworkOrder((Int32)PCAP_NETWORK));
            bWriter.Write(StructToByteArray(gHeader));
            
            udpHeader.dstPort = unchecked((ushort)IPAddress.HostToNetworkOrder((Int16)BELTARIX_UDP_PORT));
            udpHeader.srcPort = unchecked((ushort)IPAddress.HostToNetworkOrder((Int16)BELTARIX_UDP_PORT));
            udpHeader.chksum = 0; //do not check!
        
            ipHeader.verlen = 0x45; /*Version 4, Headerlenght 5*4byte (1Bit)*/
            ipHeader.tos = 0; //noidea
            /* ipHeader.len has to be set at runtime */
            ipHeader.id = 0; //noidea
            // 1<<14 is 0x4000, the "don't fragment" flag in the flags/fragment-offset field.
            ipHeader.fragoff = IPAddress.HostToNetworkOrder((Int16)(1<<14)); // 14bit don't fragment
            ipHeader.ttl = 128; //noidea
            ipHeader.proto = 0x11; //UDP
            
            ipHeader.src[0] = ipHeader.dst[0] = 127;
            ipHeader.src[1] = ipHeader.dst[1] = 0;
            ipHeader.src[2] = ipHeader.dst[2] = 0;
            ipHeader.src[3] = ipHeader.dst[3] = 1;
            

            // The first three MAC bytes are fixed; bytes 3-5 stay zero until a MAC appears in an
            // unprefixed line.
            ethHeader.dstMac[0] = ethHeader.srcMac[0] = 0x00;
            ethHeader.dstMac[1] = ethHeader.srcMac[1] = 0x90;
            ethHeader.dstMac[2] = ethHeader.srcMac[2] = 0x33;
            ethHeader.type = (UInt16)IPAddress.HostToNetworkOrder((Int16)0x0800);
            
            // Lines that appear before the first timestamped line are held here, then written with
            // that first line's prefix so they get a timestamp.
            ArrayList tempPackets = new ArrayList();            
            bool parsingTmpPackets = true;
            // Two-line lookahead: currLine collects one entry and nextLine decides whether it
            // continues that entry; null (empty file) becomes "".
            string currLine = srcFile.ReadLine();
            string nextLine = srcFile.ReadLine();
            
            if(currLine == null)
                currLine = "";
            if(nextLine == null)
                nextLine = "";
            /* this loop will parse the log line by line, grouping subline to one packet
             */
            while(true)
            {
                // For a date-prefixed line the prefix is cut except its final space; if five more
                // spaces followed the "- ", the line starts with six spaces and is treated as a
                // continuation, e.g. "...:1 -      4A" becomes "      4A".
                Match match = regex.Match(nextLine);
                if(match.Success)
                {
                    if(match.Groups[2].Value != "") // new Ascom log format
                    {
                        string tmpStr = nextLine.Remove(0, match.Length-1);
                        if(tmpStr.StartsWith("      ")) // check if this is a sub message. The enigne like to put its
                        {
                            nextLine = tmpStr;
                        }
                    }
                }
                // get rid of debug shit from ascom logging
                if(nextLine.StartsWith("      "))
                {
                    // debug is splitted by ascom engine, it also include the
                    // log id and pos of the message, so lets get it off, after
                    // merging it to one string
                    currLine += "\r\n" + nextLine.Remove(0, "      ".Length);
                }
                // guaranteed to be just used once
                else if(nextLine == "" && regex.IsMatch(currLine) && currLine.Substring(regex.Match(currLine).Length).StartsWith("PCAP"))
                {
                    // empty line after a PCAP header is skipped
                }
                else
                {
                    if(currLine != "")
                    {
                        // Still before the first timestamped line: unprefixed lines are buffered
                        // and are the only ones scanned for a MAC address.
                        if(parsingTmpPackets && !regex.IsMatch(currLine))
                        {
                            tempPackets.Add(currLine);
                            
                            // not \n to long, because ethhandler has change of makeing 00 at start
                            Match macMatch = regexMac.Match(currLine);
                            if(macMatch.Success) // try MAC Address from "DEB TEL MSG 12:49:13.548 - HANDSET REGISTER complete for [00-90-33-1C-60-99]"
                            {
                                // "-1C-60-99" is trimmed to "1C-60-99" and split into three hex
                                // octets for MAC bytes 3-5 of both addresses.
                                string lastXByteString = currLine.Substring(macMatch.Index, macMatch.Length).TrimStart(new char[]{'-'});
                                string[] tmpXByte = lastXByteString.Split(new char[]{'-'});
                                // if all 3 items have 2 chars
                                if(tmpXByte.Length == 3 && tmpXByte[0].Length == 2 && tmpXByte[1].Length == 2 && tmpXByte[2].Length == 2)
                                {
                                    ethHeader.dstMac[3] = ethHeader.srcMac[3] = Byte.Parse(tmpXByte[0], NumberStyles.HexNumber);
                                    ethHeader.dstMac[4] = ethHeader.srcMac[4] = Byte.Parse(tmpXByte[1], NumberStyles.HexNumber);
                                    ethHeader.dstMac[5] = ethHeader.srcMac[5] = Byte.Parse(tmpXByte[2], NumberStyles.HexNumber);
                                }
                            }
                        }
                        else
                        {
                            if(parsingTmpPackets)
                            {
                                // The first prefixed line ends the buffering phase; its prefix is
                                // prepended to each buffered line, so they share its timestamp and
                                // are written before it.
                                Match tmpMatch = regex.Match(currLine); // xxx:xxxx:xxx:x
                                string prefix = currLine.Substring(0, tmpMatch.Length);
                                
                                foreach(string packet in tempPackets)
                                {
                                    WritePacket(packet.Insert(0, prefix), bWriter);
                                }
                                // not needed anymore, free memory
                                tempPackets.Clear();
                                parsingTmpPackets = false;
                            }
                            
                            WritePacket(currLine, bWriter);
                        }
                    }
                    
                    // new line
                    currLine = nextLine;
                }
                
                // Peek < 0 means nothing is left to read, so the pending entry is flushed here;
                // buffered lines get currLine's prefix, or an empty prefix if it has none, in
                // which case they use the current lastSec/lastUSec.
                if(srcFile.Peek() < 0)
                {
                    foreach(string packet in tempPackets)
                    {
                        WritePacket(packet.Insert(0, regex.Match(currLine).Value), bWriter);
                    }
                    
                    if(currLine == "")
                        break;
                        
                    WritePacket(currLine, bWriter);
                    break;
                }
                
                // The Peek check above guarantees ReadLine returns a line, so nextLine is never
                // null inside the loop.
                nextLine = srcFile.ReadLine();
            }
            
            // Closing the writer also flushes and closes the output file stream.
            bWriter.Close();
        }
        
        /// <summary>
        /// Takes one merged entry, updates the shared timestamp from its prefix if present, then
        /// chooses the record type from the text after the prefix.
        /// </summary>
        public static void WritePacket(string packet, BinaryWriter bWriter)
        {
            Match dateMatch = regex.Match(packet);
            // With no match the length is 0, so prefix is "" and the packet is unchanged.
            string prefix = packet.Substring(0, dateMatch.Length);
            packet = packet.Remove(0, dateMatch.Length);
            if(dateMatch.Success)
            {
                if(dateMatch.Groups[1].Value != "")
                {
                    // The trailing " - " is dropped and the rest split on ':' into four numbers;
                    // leading spaces are accepted by Convert.ToUInt32.
                    prefix = prefix.TrimStart(new char[]{'.'});
                    prefix = prefix.Remove(prefix.Length-3, 3);
                    string[] tmpTimestamps = prefix.Split(new char[]{':'});
                    // e.g. "12:0345:678:3 - " gives seconds 12*3600+345 = 43545 and microseconds
                    // 678*1000+125*3 = 678375; the last digit (0-7) adds up to 875 µs in 125 µs
                    // steps.
                    lastSec = (uint)IPAddress.HostToNetworkOrder((int)Convert.ToUInt32(tmpTimestamps[0])*3600 + (int)Convert.ToUInt32(tmpTimestamps[1]));
                    lastUSec = (uint)IPAddress.HostToNetworkOrder((int)Convert.ToUInt32(tmpTimestamps[2])*1000 + 125 * (int)Convert.ToUInt32(tmpTimestamps[3]));
                }
                else if(dateMatch.Groups[2].Value != "") // ascom log format. e.g. 2012-10-30 13:00:59.954:1 -
                {
                    Match tmpMatch = regexAscomTime.Match(dateMatch.Groups[2].Value);
                    string dateStr = tmpMatch.Groups[1].Value + "-" + tmpMatch.Groups[2].Value + "-" + tmpMatch.Groups[3].Value + " " + tmpMatch.Groups[4].Value + ":" + tmpMatch.Groups[5].Value + ":" + tmpMatch.Groups[6].Value;
                    // The wall-clock date is converted without any time-zone adjustment; e.g.
                    // "...59.954:1" gives microseconds 954*1000+125 = 954125.
                    lastSec = (uint)IPAddress.HostToNetworkOrder(Date2Timestamp(DateTime.Parse(dateStr)));
                    lastUSec = (uint)IPAddress.HostToNetworkOrder((int)(Convert.ToUInt32(tmpMatch.Groups[7].Value) * 1000 + (125 * Convert.ToUInt32(tmpMatch.Groups[8].Value))));
                }
            }
            if(packet.StartsWith("dsp-rx ") || packet.StartsWith("dsp-tx ") || packet.StartsWith("dsp5-rx ") || packet.StartsWith("dsp5-tx "))
            {
                short port = 0;
                if(packet.StartsWith("dsp-rx ") || packet.StartsWith("dsp-tx "))
                {
                    // "dsp-rx " and "dsp-tx " have the same length, as do the two "dsp5-" forms,
                    // so one Remove covers both directions.
                    packet = packet.Remove(0, "dsp-rx ".Length);
                    port = unchecked((short)AC_DSP_UDP_PORT);
                }
                else
                {
                    packet = packet.Remove(0, "dsp5-rx ".Length);
                    port = unchecked((short)AC_DSP5_UDP_PORT);
                }
                
                
                // Two hex characters make one byte, so an odd count cannot be decoded and the
                // entry is dropped.
                if(packet.Length % 2 == 1)
                {
                    Console.WriteLine("skipping packet, which has an odd number of chars, so that it can't be converted to hex: \"" + packet + "\"");
                    return;
                }
                    
                // e.g. 10 hex chars are 5 bytes: UDP length 5+8 = 13, IP length 13+20 = 33, record
                // length 33+14 = 47.
                udpHeader.len = (ushort)IPAddress.HostToNetworkOrder((Int16)(packet.Length / 2 + Marshal.SizeOf(udpHeader)));
                ipHeader.len = IPAddress.HostToNetworkOrder((Int16)(IPAddress.NetworkToHostOrder((Int16)udpHeader.len) + Marshal.SizeOf(ipHeader)));
                // The checksum field is part of the summed bytes, so it must be zero before the
                // new checksum is computed.
                ipHeader.chksum=0;
                ipHeader.chksum = IPAddress.HostToNetworkOrder(ipChecksum(StructToByteArray(ipHeader)));

                pHeader.origLen = pHeader.inclLen = (uint)IPAddress.HostToNetworkOrder(IPAddress.NetworkToHostOrder(ipHeader.len) + Marshal.SizeOf(ethHeader));
                pHeader.tsSec = lastSec;
                pHeader.tsUsec = lastUSec;
						
                // Ports can be set after the checksum because the IPv4 checksum covers only the IP
                // header; the UDP checksum stays 0.
                udpHeader.dstPort = (UInt16)IPAddress.HostToNetworkOrder(port);
                udpHeader.srcPort = (UInt16)IPAddress.HostToNetworkOrder(port);
            
                bWriter.Write(StructToByteArray(pHeader));
                bWriter.Write(StructToByteArray(ethHeader));
                bWriter.Write(StructToByteArray(ipHeader));
                bWriter.Write(StructToByteArray(udpHeader));
                do
                {
                    // A non-hex pair makes Byte.Parse throw, which ends this file's conversion in
                    // TryParseLogFile.
                    bWriter.Write(Byte.Parse(packet.Substring(0, 2), NumberStyles.HexNumber));
                    packet = packet.Remove(0, 2);
                }
                while(packet != "");
            }
            else if(packet.StartsWith("PCAP\r\n"))
            {
                // The entry is "PCAP" plus continuation lines; dropping the label and every "\r\n"
                // leaves one hex string whose first 32 characters are a record header.
                packet = packet.Remove(0, "PCAP".Length);
                packet = packet.Replace("\r\n", "");

                if(packet.Length < Marshal.SizeOf(pHeader) * 2)
                {
                    Console.WriteLine("skipping packet, which is too short: \"" + packet + "\"");
                    return;
                }
				
                // Each 8-char group is parsed as a number and written in host layout, so on a
                // little-endian host its bytes appear reversed compared with the text.
                if(v6SRLittleEndianFix)
                {
                    string tmpStr = packet.Substring(0, Marshal.SizeOf(pHeader) * 2);
                    packet = packet.Remove(0, Marshal.SizeOf(pHeader) * 2);
					
                    pHeader.tsSec = UInt32.Parse(tmpStr.Substring(0, 8), NumberStyles.HexNumber);
                    pHeader.tsUsec = UInt32.Parse(tmpStr.Substring(8, 8), NumberStyles.HexNumber);
                    pHeader.inclLen = UInt32.Parse(tmpStr.Substring(16, 8), NumberStyles.HexNumber);
                    pHeader.origLen = UInt32.Parse(tmpStr.Substring(24, 8), NumberStyles.HexNumber);
                    bWriter.Write(StructToByteArray(pHeader));
                }
                else if(dateMatch.Success && dateMatch.Groups[2].Value != "") // ascom log format
                {
                    string tmpStr = packet.Substring(0, Marshal.SizeOf(pHeader) * 2);
                    packet = packet.Remove(0, Marshal.SizeOf(pHeader) * 2);
					
                    // Timestamps come from the log prefix; the two lengths are converted to
                    // network order, so their bytes end up in the same order as in the text.
                    pHeader.tsSec = lastSec;
                    pHeader.tsUsec = lastUSec;
                    pHeader.inclLen = (uint)IPAddress.HostToNetworkOrder(Int32.Parse(tmpStr.Substring(16, 8), NumberStyles.HexNumber));
                    pHeader.origLen = (uint)IPAddress.HostToNetworkOrder(Int32.Parse(tmpStr.Substring(24, 8), NumberStyles.HexNumber));
                    bWriter.Write(StructToByteArray(pHeader));
                }

                // If neither branch ran, the record header is not rebuilt and the full hex,
                // including its first 16 bytes, is copied as is.
                if(packet.Length % 2 == 1)
                {
                    Console.WriteLine("skipping packet, which has an odd number of chars, so that it can't be converted to hex: \"" + packet + "\"");
                    return;
                }

                do
                {
                    bWriter.Write(Byte.Parse(packet.Substring(0, 2), NumberStyles.HexNumber));
                    packet = packet.Remove(0, 2);
                }
                while(packet != "");
            }
            else // hopefully DEBUG shit from Beltarix
            {
                // Ports are reset because an earlier "dsp" entry may have changed the shared UDP
                // header.
                udpHeader.dstPort = (UInt16)IPAddress.HostToNetworkOrder((Int16)BELTARIX_UDP_PORT);
                udpHeader.srcPort = (UInt16)IPAddress.HostToNetworkOrder((Int16)BELTARIX_UDP_PORT);
                
                byte[] tmpPacket = Encoding.Default.GetBytes(packet);
                // split crappy GTIC that exceeds size of 32KB, e.g. it will be splitted into 3 packets
                if(tmpPacket.Length > MAX_DEBUG_LEN)
                {
                    // The entry's first line is repeated, with " PART n of splitted debug", at the
                    // start of every later part so each part can be identified.
                    string firstLine = packet.Substring(0, packet.IndexOf("\r\n"));
                    packet = packet.Insert(packet.IndexOf("\r\n"), " PART 1 of splitted debug");
                    tmpPacket = Encoding.Default.GetBytes(packet); // need it to calc array length.. and it fits inside
                    pHeader.tsSec = lastSec;
                    pHeader.tsUsec = lastUSec;
					
                    int counter = 1;
                    int pos = 0;
                    
                    do
                    {
                        byte[] firstLineBytes = Encoding.Default.GetBytes((firstLine + " PART " + counter + " of splitted debug\r\n"));
                        
                        // Parts after the first reserve room for the repeated header line; e.g.
                        // 70000 bytes with a 40-byte header line split into 32724, 32684 and 4592
                        // bytes.
                        int length = Math.Min(tmpPacket.Length - pos, MAX_DEBUG_LEN - (counter == 1 ? 0 : firstLineBytes.Length));
                        // The leading 1 is the debug type byte written before the payload.
                        udpHeader.len = (ushort)IPAddress.HostToNetworkOrder((Int16)(1 + length + Marshal.SizeOf(udpHeader) + (counter == 1 ? 0 : firstLineBytes.Length)));
                        ipHeader.len = IPAddress.HostToNetworkOrder((Int16)(IPAddress.NetworkToHostOrder((Int16)udpHeader.len) + Marshal.SizeOf(ipHeader)));
                        ipHeader.chksum=0;
                        ipHeader.chksum = IPAddress.HostToNetworkOrder(ipChecksum(StructToByteArray(ipHeader)));
						
                        pHeader.origLen = pHeader.inclLen = (uint)IPAddress.HostToNetworkOrder(IPAddress.NetworkToHostOrder(ipHeader.len) + Marshal.SizeOf(ethHeader));
						
                        bWriter.Write(StructToByteArray(pHeader));
                        bWriter.Write(StructToByteArray(ethHeader));
                        bWriter.Write(StructToByteArray(ipHeader));
                        bWriter.Write(StructToByteArray(udpHeader));
                        // BELTARIX_TYPE_DEBUG is a byte, so this writes exactly one byte.
                        bWriter.Write(BELTARIX_TYPE_DEBUG);
                        if(counter != 1)
                        {
                            bWriter.Write(firstLineBytes);
                        }
                        bWriter.Write(tmpPacket, pos, length);
                        pos += length;
                        ++counter;
                    }
                    while(pos < tmpPacket.Length);
                }
                else // single packet, no need to attach first line again + PART 1 of splitted debug
                {
                    udpHeader.len = (ushort)IPAddress.HostToNetworkOrder((Int16)(1 + tmpPacket.Length + Marshal.SizeOf(udpHeader)));
                    ipHeader.len = IPAddress.HostToNetworkOrder((Int16)(IPAddress.NetworkToHostOrder((Int16)udpHeader.len) + Marshal.SizeOf(ipHeader)));
                    ipHeader.chksum=0;
                    ipHeader.chksum = IPAddress.HostToNetworkOrder(ipChecksum(StructToByteArray(ipHeader)));
					
                    pHeader.origLen = pHeader.inclLen = (uint)IPAddress.HostToNetworkOrder(IPAddress.NetworkToHostOrder(ipHeader.len) + Marshal.SizeOf(ethHeader));
                    pHeader.tsSec = lastSec;
                    pHeader.tsUsec = lastUSec;
                    bWriter.Write(StructToByteArray(pHeader));
                    bWriter.Write(StructToByteArray(ethHeader));
                    bWriter.Write(StructToByteArray(ipHeader));
                    bWriter.Write(StructToByteArray(udpHeader));
                    bWriter.Write(BELTARIX_TYPE_DEBUG);
                    bWriter.Write(tmpPacket);                    
                }
            }
        }
        
        /// <summary>
        /// Counts ticks from 1970-01-01 and rounds to whole seconds; whole-second inputs give exact
        /// values.
        /// </summary>
        public static int Date2Timestamp (DateTime date)
        {
            DateTime timestamp = new DateTime(1970, 1, 1);
            TimeSpan diff = new TimeSpan(date.Ticks - timestamp.Ticks);
            return Convert.ToInt32(diff.TotalSeconds);
        }
        
        /// <summary>
        /// Marshals a boxed struct into a pinned buffer of its unmanaged size; with Pack = 1 that
        /// is 24, 16, 14, 20 or 8 bytes for the header types here.
        /// </summary>
        public static byte [] StructToByteArray(Object oStruct)
        {
            try {
                int size = Marshal.SizeOf(oStruct);
                byte [] buffer = new byte [size];
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                Marshal.StructureToPtr(oStruct, handle.AddrOfPinnedObject(), false);
                handle.Free();
                return buffer;
            } catch (Exception ex) {
                throw ex;
            }
        }
        
        
        private static Int16 ipChecksum(byte[] ip)
        {
            int z = 0;
            uint sum = 0;
            
            while(z < ip.Length)
            {
                // Even-indexed bytes are high bytes and odd-indexed bytes low bytes, so the sum
                // runs over big-endian 16-bit words in the order the header is laid out.
                sum += (uint)((z & 1) == 1 ? ip[z] : ip[z] << 8);
                z++;
            }

            // Two folds move the carries back into the low 16 bits, e.g. 0x2B3C5 folds to
            // 0x2+0xB3C5 = 0xB3C7, whose complement gives 0x4C38.
            sum = (sum >> 16) + (sum & 0xffff);
            sum += (sum >> 16);
            
            return (Int16)(~sum);
        }
        
        /// <summary>
        /// 32767-8-14-20-1 = 32724, so a full part makes a 32767-byte frame and every Int16 length
        /// cast stays positive.
        /// </summary>
        public static int MAX_DEBUG_LEN = 32767 - Marshal.SizeOf(udpHeader) - Marshal.SizeOf(ethHeader) - Marshal.SizeOf(ipHeader) - 1; // -1 for the debug type byte
    }
}
