/*
 * Integration tests for the firmware code, run against a separate board process started under
 * mono. The StandInBaseboard fixture is shared by every test in FirmwareTests: it clears the
 * folder the process writes received images to, starts the process, waits for its first output
 * line, and then initializes a FirmwareManager and a ModuleStatusManager built from it. Install
 * tests hand-build Intel HEX, zip or raw payload files, install them through the shared managers,
 * and read back what arrived under Received. Two tests create their own FirmwareManager,
 * disconnect it and suppress its finalizer so the shared client stays connected. A further test
 * checks the packet framing of BaseboardClient against a loopback listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LLEAPSimulatorUpdateService.Firmware;
using LLEAPSimulatorUpdateService.Models;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// The stand-in baseboard (stubs/Baseboard) with its own settings, and a FirmwareManager
    /// initialized against it in this process.
    /// </summary>
    public class StandInBaseboard : IDisposable
    {
        /// <summary>
        /// The install tests read what the board received from files under this folder, named after
        /// the board identifier.
        /// </summary>
        public const string Received = "/tmp/baseboard-received";
        public readonly Process Process;
        public readonly FirmwareManager Firmware = new FirmwareManager();
        public readonly ModuleStatusManager Modules = new ModuleStatusManager();

        public StandInBaseboard()
        {
            // Removed first so that any file a test finds there was written during this run.
            if (Directory.Exists(Received))
                Directory.Delete(Received, true);
            // Five levels up from the test binaries' folder is taken as the repository root, where
            // the board's build output is looked up.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
            Process = Process.Start(new ProcessStartInfo("mono", Path.Combine(root, "stubs", "Baseboard", "bin", "Debug", "net48", "Baseboard.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the process prints its first line, so the managers below do not connect
            // before the process is running.
            Process.StandardOutput.ReadLine();
            // Modules is built from Firmware, so Firmware has to be initialized first.
            Firmware.Initialize(null);
            Modules.Initialize(Firmware);
        }

        public void Dispose()
        {
            // The manager disconnects while the board process still exists; the process is killed
            // only afterwards.
            Firmware.Disconnect(true);
            Process.Kill();
        }
    }

    public class FirmwareTests : IClassFixture<StandInBaseboard>
    {
        private readonly StandInBaseboard board;

        public FirmwareTests(StandInBaseboard board)
        {
            this.board = board;
        }

        /// <summary>
        /// The random prefix keeps files apart between calls, and the given name ends the file name
        /// so its extension (.hex, .sim) is kept, e.g. "k3x9a2qf.tmp.hex"; the files are left in
        /// the temp folder.
        /// </summary>
        private string Payload(string name, byte[] content)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// One Intel HEX record: byte count, address high byte then low byte (only the low 16 bits
        /// are kept), record type, data, and a checksum equal to the two's complement of the byte
        /// sum. Example: Record(4, 0, {0x08, 0x00}) sums 02+00+00+04+08+00 = 0x0E, so the checksum
        /// is (-14) &amp; 0xFF = 0xF2 and the line is ":020000040800F2\n".
        /// </summary>
        private static string Record(int type, int address, byte[] data)
        {
            var record = new byte[4 + data.Length];
            record[0] = (byte)data.Length;
            record[1] = (byte)(address >> 8);
            record[2] = (byte)address;
            record[3] = (byte)type;
            data.CopyTo(record, 4);
            int sum = 0;
            foreach (byte b in record) sum += b;
            return ":" + BitConverter.ToString(record).Replace("-", "") + ((-sum) & 0xFF).ToString("X2") + "\n";
        }

        /// <summary>
        /// The type 4 record sets the upper 16 address bits to 0x0800, so each following data
        /// record lies at 0x08000000 plus its offset; the text is cut into records of 16 bytes,
        /// e.g. 20 characters give records at offsets 0 (16 bytes) and 16 (4 bytes), followed by
        /// the end-of-file record.
        /// </summary>
        private static string IntelHex(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            var hex = new StringBuilder(Record(4, 0, new byte[] { 0x08, 0x00 }));
            for (int offset = 0; offset < data.Length; offset += 16)
                hex.Append(Record(0, offset, data.Skip(offset).Take(16).ToArray()));
            return hex.Append(":00000001FF\n").ToString();
        }

        [Fact]
        public void StartReadsTheBoardsVersionsAndTheSerial()
        {
            // Checks what the fixture's Initialize read at startup: the serial, board versions, a
            // module version through ModuleStatusManager, a board with no version, and the power
            // state.
            Assert.Equal("SM3G-000123", board.Firmware.SimulatorSerial);
            Assert.Equal("3.2.0.10", board.Firmware.GetBoard("BaseBoard").software_version);
            Assert.Equal("2.0.0.4", board.Modules.GetStatus("HeadBoard").version);
            Assert.Null(board.Firmware.GetBoard("ValveBoard").software_version);
            Assert.Equal(PowerStatusEnum.Connected, board.Firmware.PollIsConnectedToPower());
        }

        [Fact]
        public void HexInstallProgramsTheBoardWhichThenReportsTheNewVersion()
        {
            string image = "FIRMWARE VERSION=1.1.0.0 ROWS...";
            var manifest = new FirmwareManifest { identifier = "SpO2LeftArm", version = "1.1.0.0", updater = FirmwareManifest.UPDATER_STM32_v2, filename = "spo2.hex" };
            // Starts at -1 so the assert shows that the callback was called, with 100 as the last
            // value it reported.
            int progress = -1;
            board.Firmware.Install(board.Modules, "SpO2LeftArm", Payload(".hex", Encoding.ASCII.GetBytes(IntelHex(image))), manifest, p => progress = p, false);
            Assert.Equal(100, progress);
            // Contains rather than equality, so the received file may hold more bytes than the
            // image text.
            Assert.Contains(image, Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(StandInBaseboard.Received, "SpO2LeftArm.bin"))));

            // A newly initialized manager reads the versions from the board again, so the assert
            // sees what the board reports after the install rather than the shared manager's
            // earlier reading.
            var reread = new FirmwareManager();
            reread.Initialize(null);
            Assert.Equal("1.1.0.0", reread.GetBoard("SpO2LeftArm").software_version);
            reread.Disconnect(true);
            // Its finalizer would disconnect the shared client in the middle of a later test.
            GC.SuppressFinalize(reread);
        }

        [Fact]
        public void FileSystemZipIsTransferredFileByFile()
        {
            string zip = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // A nested entry checks that the folder path inside the zip is recreated under
                // Received/BaseBoardFFS.
                using (var writer = new StreamWriter(archive.CreateEntry("web/index.html").Open())) writer.Write("<html>index</html>");
                using (var writer = new StreamWriter(archive.CreateEntry("version.txt").Open())) writer.Write("VERSION=3.3.0.0");
            }
            var manifest = new FirmwareManifest { identifier = "BaseBoardFFS", version = "3.3.0.0", updater = FirmwareManifest.UPDATER_BASEBOARDFFS, filename = "ffs.zip" };
            board.Firmware.Install(board.Modules, "BaseBoardFFS", zip, manifest, null, false);
            Assert.Equal("<html>index</html>", File.ReadAllText(Path.Combine(StandInBaseboard.Received, "BaseBoardFFS", "web", "index.html")));
        }

        [Fact]
        public void RawBaseboardImageGoesThroughTheBootLoader()
        {
            byte[] image = Encoding.ASCII.GetBytes("BASEBOARD IMAGE VERSION=3.3.0.1 " + new string('x', 3000));
            var manifest = new FirmwareManifest { identifier = "BaseBoard", version = "3.3.0.1", updater = FirmwareManifest.UPDATER_BASEBOARD, filename = "base.sim" };
            // A manager of its own: the raw update reads the versions again when it is done.
            var firmware = new FirmwareManager();
            firmware.Initialize(null);
            firmware.Install(board.Modules, "BaseBoard", Payload(".sim", image), manifest, null, false);
            // Compared byte for byte, so the whole raw file has to arrive unchanged, padding
            // included.
            Assert.Equal(image, File.ReadAllBytes(Path.Combine(StandInBaseboard.Received, "BaseBoard.bin")));
            Assert.Equal("3.3.0.1", firmware.GetBoard("BaseBoard").software_version);
            firmware.Disconnect(true);
            GC.SuppressFinalize(firmware);
        }

        [Fact]
        public void Pic24RowsTakeTheConfigurationAreaLineByLine()
        {
            // A row from 0x2AEF0: its first line is program memory, the next one lies past it.
            string hex = Record(4, 0, new byte[] { 0x00, 0x02 }) + Record(0, 0xAEF0, Enumerable.Repeat((byte)0x11, 16).ToArray())
                + Record(0, 0xAF00, Enumerable.Repeat((byte)0x22, 16).ToArray()) + ":00000001FF\n";
            byte[] row = (byte[])new ManikinUpdateClient.iHexConv(Payload(".hex", Encoding.ASCII.GetBytes(hex))).makePIC24Hrows()[0];
            // The byte at index 4 holds the first line's 0x11, while the byte 16 positions later
            // holds 0xFF instead of the second line's 0x22, so that line was not put into this
            // row.
            Assert.Equal(0x11, row[4]);
            Assert.Equal(0xFF, row[20]);
        }

        /// <summary>
        /// The total length is the serialized packet plus 4 bytes, written as a big-endian 16-bit
        /// value both before and after the packet, e.g. 30 serialized bytes give 34 = 0x0022,
        /// framed as 00 22, the packet, 00 22.
        /// </summary>
        private static byte[] Frame(UpdateService.DataPacket packet)
        {
            byte[] serialized = packet.SerializePacket();
            int total = serialized.Length + 4;
            return new[] { (byte)(total >> 8), (byte)total }.Concat(serialized).Concat(new[] { (byte)(total >> 8), (byte)total }).ToArray();
        }

        [Fact]
        public void PacketsThatTheNetworkJoinsOrSplitsAreAllRead()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var peer = new TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            var client = UpdateService.BaseboardClient.Instance;
            // The client is one instance for the whole process and may still be connected through
            // the fixture's manager; it is disconnected so that MakeConnection connects it to this
            // listener.
            client.Disconnect();
            Assert.True(client.MakeConnection(IPAddress.Loopback, ((IPEndPoint)peer.LocalEndpoint).Port));
            using (TcpClient socket = peer.AcceptTcpClient())
            {
                NetworkStream stream = socket.GetStream();
                // The pause gives the written bytes time to reach the client before it reads.
                Action<byte[]> send = bytes => { stream.Write(bytes, 0, bytes.Length); Thread.Sleep(200); };
                // Only the message ids 21 and 4 and the data are checked below.
                byte[] serial = Frame(new UpdateService.DataPacket(1, 0, 6, 21, Encoding.ASCII.GetBytes("SM3G")));
                byte[] accepted = Frame(new UpdateService.DataPacket(1, 0, 23, 4, new byte[] { 1 }));

                // Two packets in one read, taken one at a time.
                send(serial.Concat(accepted).ToArray());
                UpdateService.DataPacket packet = null;
                // Both frames arrived in one write, yet each call gives one packet; the second
                // call takes the frame that remained from the first read.
                client.ReadFromStream(1000, ref packet);
                Assert.Equal(21, packet.getMsgId);
                client.ReadFromStream(1000, ref packet);
                Assert.Equal(4, packet.getMsgId);

                // One packet in two reads.
                var packets = new System.Collections.Generic.List<UpdateService.DataPacket>();
                // Five bytes are the 2-byte length and 3 bytes of the packet, so no packet is
                // complete yet; the next call has to keep these bytes and join them with the rest.
                send(serial.Take(5).ToArray());
                client.ReadMultipleFromStream(1000, ref packets);
                Assert.Empty(packets);
                send(serial.Skip(5).ToArray());
                client.ReadMultipleFromStream(1000, ref packets);
                Assert.Equal("SM3G", Encoding.ASCII.GetString(packets.Single().getData));
            }
            client.Disconnect();
            peer.Stop();
        }

        [Fact]
        public void InstallingTheVersionABoardHasIsSkipped()
        {
            var manifest = new FirmwareManifest { identifier = "HeadBoard", version = "2.0.0.4", updater = FirmwareManifest.UPDATER_PIC24, filename = "head.hex" };
            Exception skipped = Assert.ThrowsAny<Exception>(() =>
                board.Firmware.Install(board.Modules, "HeadBoard", Payload(".hex", Encoding.ASCII.GetBytes(IntelHex("HEAD"))), manifest, null, false));
            Assert.Equal(ModuleStatusModel.Error_SkippedSameVersion, skipped.Message);
        }
    }
}
