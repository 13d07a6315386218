// Stand-in for the manikin's baseboard, a device this machine lacks. It listens on 127.0.0.1 on
// the baseboard's ports and answers what the update service's FirmwareManager sends, with the
// message ids the service sets (T_MESSAGE_TYPES.cs): the serial number, each board's application
// and boot version, the battery status, the boot sequence of the boards that are programmed
// with Intel HEX rows (enter boot, erase, boot version, program rows, enable user program, exit
// boot), the raw baseboard image on the boot loader port (UPDATE, the image, progress, DONE,
// REBOOT), and the class-23 file transfer to the baseboard's file system (open, size, data, CRC).
// Its boards, their versions and the serial come from its App.config. What a board is sent is
// kept in ReceivedFolder: <board>.bin, and the transferred files under BaseBoardFFS/. An image
// that holds the text "VERSION=a.b.c.d" is then reported as that version, as a real board
// reports the version of its firmware.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using UpdateService;

namespace Baseboard
{
    class Board
    {
        public string Name;
        public string VersionId;    // the part of the T_VERSION_TYPES names for this board
        public string BootPrefix;   // the start of the T_BOOT_TYPES names for this board
        public Version Software;
        public Version Boot;
        public MemoryStream Received;
    }

    static class Program
    {
        static readonly string[][] Known =
        {
            new[] { "BaseBoard", "BASE_B", "M_BASE_B_" }, new[] { "HeadBoard", "HEAD", "M_HEAD_B_" },
            new[] { "ValveBoard", "VALVE_B", "M_VALVE_B_" }, new[] { "CompressorBoard", "COMP_B", "M_COMPRESSOR_B_" },
            new[] { "LegBoard", "LEG_B", "M_LEG_B_" }, new[] { "PulseBoard", "PULSE_B", "M_PULSE_B_" },
            new[] { "SpO2LeftArm", "SPO2_LEFT_B", "M_SPO2_LEFT_B_" }, new[] { "SpO2RightArm", "SPO2_RIGHT_B", "M_SPO2_RIGHT_B_" },
            new[] { "NiBPOscLeftArm", "NIBP_OSC_LEFT_B", "M_NIBP_OSC_LEFT_B_" }, new[] { "NiBPOscRightArm", "NIBP_OSC_RIGHT_B", "M_NIBP_OSC_RIGHT_B_" },
            new[] { "ConvulsionLeftArm", "CONVULSION_LEFT_ARM_B", "M_CONVULSION_LEFT_ARM_B_" }, new[] { "ConvulsionRightArm", "CONVULSION_RIGHT_ARM_B", "M_CONVULSION_RIGHT_ARM_B_" },
            new[] { "PulseLeftArm", "PULSE_LEFT_ARM_B", "M_PULSE_LEFT_ARM_B_" }, new[] { "PulseRightArm", "PULSE_RIGHT_ARM_B", "M_PULSE_RIGHT_ARM_B_" },
            new[] { "IVBoard", "DRUG_EV", "M_IV_B_" }, new[] { "BaseBoardFFS", "", "M_FS_" }
        };

        static readonly byte[] PreHeader = Encoding.ASCII.GetBytes("SAPSPROTOCOL://");
        static readonly List<Board> Boards = new List<Board>();
        static string serial;
        static string receivedFolder;

        static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            serial = settings["Serial"];
            receivedFolder = settings["ReceivedFolder"];
            Directory.CreateDirectory(receivedFolder);
            foreach (string[] known in Known)
            {
                string versions = settings["board." + known[0]];
                if (versions == null)
                    continue;
                string[] parts = versions.Split('/');
                Boards.Add(new Board { Name = known[0], VersionId = known[1], BootPrefix = known[2], Software = Version.Parse(parts[0]), Boot = Version.Parse(parts[1]) });
            }

            foreach (string port in new[] { "MainPort", "ServicePort", "BootloaderPort" })
            {
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(settings[port]));
                listener.Start();
                Action<TcpClient> serve = port == "BootloaderPort" ? (Action<TcpClient>)ServeBootloader : Serve;
                new Thread(() => Accept(listener, serve)) { IsBackground = true }.Start();
            }
            Console.WriteLine("Baseboard stand-in: serial " + serial + ", boards " + string.Join(", ", Boards.Select(b => b.Name + " " + b.Software)));
            Thread.Sleep(Timeout.Infinite);
        }

        static void Accept(TcpListener listener, Action<TcpClient> serve)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// The baseboard's boot loader: "UPDATE" with the image's size (little-endian, bytes 7 to
        /// 10) is acknowledged, the image is received with its progress in bytes ("n;"), then
        /// "DONE"; "REBOOT" is acknowledged.
        /// </summary>
        static void ServeBootloader(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[65536];
                MemoryStream image = null;
                long size = 0;
                int read;
                Action<string> send = text => { byte[] bytes = Encoding.ASCII.GetBytes(text); stream.Write(bytes, 0, bytes.Length); };
                try
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (image != null)
                        {
                            image.Write(buffer, 0, (int)Math.Min(read, size - image.Length));
                            send(image.Length + ";");
                            if (image.Length == size)
                            {
                                lock (Boards)
                                    Received(Boards.First(b => b.Name == "BaseBoard"), image.ToArray(), "BaseBoard.bin");
                                image = null;
                                send("DONE");
                            }
                            continue;
                        }
                        string command = Encoding.ASCII.GetString(buffer, 0, Math.Min(read, 6));
                        if (command == "UPDATE" && read >= 12)
                        {
                            size = buffer[7] | (buffer[8] << 8) | (buffer[9] << 16) | ((long)buffer[10] << 24);
                            image = new MemoryStream();
                            send("ACK");
                        }
                        else if (command == "REBOOT")
                            send("ACK");
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Keeps an image a board received, as name in ReceivedFolder, and takes the version it holds.
        /// </summary>
        static void Received(Board board, byte[] image, string name)
        {
            string path = Path.Combine(receivedFolder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, image);
            Match version = Regex.Match(Encoding.ASCII.GetString(image), @"VERSION=(\d+\.\d+\.\d+\.\d+)");
            if (version.Success)
                board.Software = Version.Parse(version.Groups[1].Value);
            Console.WriteLine(board.Name + ": received " + name + ", " + image.Length + " bytes, now version " + board.Software);
        }

        static string transferName;
        static MemoryStream transfer;

        /// <summary>
        /// The class-23 transfer of a file to the baseboard's file system: 1 opens a file by
        /// name, 5 gives its size, 2 carries data, 3 the CRC of the whole file; each is answered
        /// with message 4, data 1 for accepted, 0 for refused.
        /// </summary>
        static DataPacket FileTransfer(byte msgId, byte[] data)
        {
            bool accepted = true;
            switch (msgId)
            {
                case 1:
                    transferName = Encoding.ASCII.GetString(data).TrimStart('\\').Replace('\\', '/');
                    transfer = new MemoryStream();
                    break;
                case 5:
                    accepted = transfer != null;
                    break;
                case 2:
                    accepted = transfer != null;
                    if (accepted)
                        transfer.Write(data, 0, data.Length);
                    break;
                case 3:
                    byte[] file = transfer == null ? new byte[0] : transfer.ToArray();
                    ushort crc = new ManikinUpdateClient.CalculateCRC().CalcCRC(file);
                    accepted = transfer != null && data.Length == 2 && crc == ((data[0] << 8) | data[1]);
                    if (accepted)
                        Received(Boards.First(b => b.Name == "BaseBoardFFS"), file, Path.Combine("BaseBoardFFS", transferName));
                    transfer = null;
                    break;
                default:
                    return null;
            }
            return Reply(23, 4, new byte[] { (byte)(accepted ? 1 : 0) });
        }

        /// <summary>
        /// Reads the service's frames, "SAPSPROTOCOL://", the frame's length, one serialized
        /// DataPacket and the length again, and answers each.
        /// </summary>
        static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var input = new List<byte>();
                byte[] buffer = new byte[4096];
                int read;
                try
                {
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        input.AddRange(buffer.Take(read));
                        int start;
                        while ((start = IndexOf(input, PreHeader)) >= 0 && input.Count >= start + PreHeader.Length + 2)
                        {
                            int size = (input[start + PreHeader.Length] << 8) + input[start + PreHeader.Length + 1];
                            if (input.Count < start + PreHeader.Length + size)
                                break;
                            byte[] packet = input.Skip(start + PreHeader.Length + 2).Take(size - 4).ToArray();
                            input.RemoveRange(0, start + PreHeader.Length + size);
                            DataPacket answer = Answer(new DataPacket(packet));
                            if (answer != null)
                            {
                                byte[] serialized = answer.SerializePacket();
                                int total = serialized.Length + 4;
                                byte[] frame = new byte[total];
                                frame[0] = frame[total - 2] = (byte)(total >> 8);
                                frame[1] = frame[total - 1] = (byte)total;
                                serialized.CopyTo(frame, 2);
                                stream.Write(frame, 0, frame.Length);
                            }
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static int IndexOf(List<byte> data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Count; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                    j++;
                if (j == pattern.Length)
                    return i;
            }
            return -1;
        }

        static byte[] VersionBytes(Version software, Version boot)
        {
            return new byte[] { (byte)'A', (byte)software.Major, (byte)software.Minor, (byte)software.Build, (byte)(software.Revision >> 8), (byte)software.Revision,
                (byte)boot.Major, (byte)boot.Minor, (byte)boot.Build, (byte)(boot.Revision >> 8), (byte)boot.Revision };
        }

        static DataPacket Reply(byte classId, byte msgId, byte[] data)
        {
            return new DataPacket(1, 0, classId, msgId, data);
        }

        static DataPacket Answer(DataPacket request)
        {
            byte classId = request.getClassId, msgId = request.getMsgId;
            lock (Boards)
            {
                if (classId == 1)
                {
                    string name = Enum.GetName(typeof(T_VERSION_TYPES), msgId) ?? "";
                    Board board = Boards.FirstOrDefault(b => name == "M_REQ_VERSION_" + b.VersionId);
                    if (board == null)
                        return null;
                    return Reply(1, (byte)(T_VERSION_TYPES)Enum.Parse(typeof(T_VERSION_TYPES), "M_RESP_VERSION_" + board.VersionId), VersionBytes(board.Software, board.Boot));
                }
                if (classId == 6 && msgId == 20)
                    return Reply(6, 21, Encoding.ASCII.GetBytes(serial));
                if (classId == 6 && msgId == 1)
                    // Both batteries report an unknown time to empty: the manikin runs on mains power.
                    return Reply(18, 39, new byte[] { 1, 0, 100, 0xFF, 0xFF, 1, 0, 100, 0xFF, 0xFF });
                if (classId == 7)
                    return Boot(msgId, request.getData);
                if (classId == (byte)T_SIGNAL.C_FILE_TRANSFER)
                    return FileTransfer(msgId, request.getData);
                return null;
            }
        }

        /// <summary>
        /// The boot loader of the boards programmed with rows.
        /// </summary>
        static DataPacket Boot(byte msgId, byte[] data)
        {
            string name = Enum.GetName(typeof(T_BOOT_TYPES), msgId) ?? "";
            Board board = Boards.FirstOrDefault(b => name.StartsWith(b.BootPrefix));
            if (board == null)
                return null;
            string step = name.Substring(board.BootPrefix.Length);
            Func<string, byte[], DataPacket> reply = (response, bytes) => Reply(7, (byte)(T_BOOT_TYPES)Enum.Parse(typeof(T_BOOT_TYPES), board.BootPrefix + response), bytes);
            switch (step)
            {
                case "REQ_VER":
                    // The file system's version is text.
                    return reply("RESP_VER", Encoding.ASCII.GetBytes(board.Software.ToString()));
                case "ENTER_BOOT":
                    board.Received = new MemoryStream();
                    return reply("BOOT_RESP", new byte[] { 1 });
                case "ERASE_FLASH":
                    // Erasing takes 20 ms.
                    return reply("ERASE_FLASH_RESP", new byte[] { 0, 20 });
                case "GET_BOOT_VER":
                    return reply("GET_BOOT_VER_RESP", VersionBytes(board.Boot, board.Boot).Take(6).ToArray());
                case "PROG_ROW":
                case "PROG_DATA":
                    if (board.Received == null)
                        return reply("BOOT_RESP", new byte[] { 0 });
                    board.Received.Write(data, 0, data.Length);
                    return reply("BOOT_RESP", new byte[] { 1 });
                case "ENABLE_USER_PROG":
                    return reply("BOOT_RESP", new byte[] { (byte)(board.Received != null && board.Received.Length > 0 ? 1 : 0) });
                case "EXIT_BOOT":
                    if (board.Received != null && board.Received.Length > 0)
                        Received(board, board.Received.ToArray(), board.Name + ".bin");
                    board.Received = null;
                    return reply("BOOT_RESP", new byte[] { 1 });
            }
            return null;
        }
    }
}
