using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using JallaBex.API;
using JallaBex.Device.API;
using JallaBex.Device.Manager;
using JallaBex.Events;
using JallaBex.StandIn;
using Newtonsoft.Json.Linq;
using Xunit;
using TcpClient = JallaBex.Device.IO.TcpClient;

namespace JallaBex.Tests
{
    /// <summary>
    /// The card reader protocols that ReaderTest does not cover (Roger's framing and check, Promag's
    /// hex UID, FEIG's CRC, the pcProx handshake), each device built and opened by DeviceManager from
    /// the back-end stand-in's device list over LAN to a loopback peer that answers as the reader.
    /// </summary>
    public class CardReaderTest
    {
        /// <summary>
        /// The card numbers identified, once at least count have arrived (or after 5 s).
        /// </summary>
        private static string[] Cards(Backend backend, int count) => TestSupport.Bodies(backend, "/identification$", count).Select(body => (string)body["cardInformation"]).ToArray();

        /// <summary>
        /// Every test expects exactly "12345678", so the granted card's raw number must come out as
        /// 12345678; for example, the hex 00BC614E equals 12345678.
        /// </summary>
        private static Backend StartBackend(JObject device) => TestSupport.StartBackend(new JObject { ["acceptedCards"] = new JArray("12345678"), ["devices"] = new JArray(device) });

        /// <summary>
        /// Aggregate with seed 0 gives 0 for no bytes; otherwise it is the XOR of all bytes.
        /// </summary>
        private static byte Xor(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (x, b) => (byte)(x ^ b));

        /// <summary>
        /// CRC-16 0x8408 with preset 0xFFFF, low byte first, as FEIG frames carry it.
        /// </summary>
        private static byte[] Crc(IEnumerable<byte> bytes)
        {
            // Reflected CRC: each byte is folded into the low bits, then eight right shifts
            // follow, and 0x8408 is XORed in whenever the bit shifted out was 1.
            ushort crc = 0xFFFF;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1);
            }
            // A CRC of 0x1234 becomes { 0x34, 0x12 }.
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }

        [Fact]
        public void RogerTerminalFramesCarryAnXorCheckAndAReadWithAWrongCheckIsDropped()
        {
            // A3 (read card or PIN) gives a refused card under a wrong check first, then the granted one.
            var reads = new Queue<string>(new[] { "!R0000000005397FB1", "R0000000000BC614E" });
            using (var peer = Peer.OfBytes(request =>
            {
                // A request is answered only if its last byte equals the XOR of the preceding
                // bytes with bit 0x20 set.
                if ((Xor(request.Take(request.Length - 1)) | 0x20) != request.Last())
                    return null;
                // The two characters at offset 4 are the command, for example "A3" or "E1".
                var command = Peer.Latin1.GetString(request, 4, 2);
                // E1 gets a version string, A3 takes the next queued read while any are left, and
                // everything else gets empty data.
                var data = command == "E1" ? "PRT64MF fv1.08" : command == "A3" && reads.Count > 0 ? reads.Dequeue() : "";
                // The reply echoes the four characters at request offset 2 and wraps the data in
                // STX/ETX; the "!" marker only selects a spoiled check and is not sent.
                var frame = Peer.Latin1.GetBytes("\x01s" + Peer.Latin1.GetString(request, 2, 4) + "\x02" + data.TrimStart('!') + "\x03");
                // For a "!" read, bit 0 of the check is flipped, so the first read arrives with a
                // wrong check and must be dropped.
                return frame.Concat(new[] { (byte)((Xor(frame) | 0x20) ^ (data.StartsWith("!") ? 1 : 0)) }).ToArray();
            }))
            using (var backend = StartBackend(TestSupport.DeviceDto(9, "RogerPRT64MF", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"Address\":1,\"RelaisTime\":2000}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    // Only 12345678 being identified shows that the spoiled read never reached the
                    // back end.
                    Assert.Equal(new[] { "12345678" }, Cards(backend, 1));
                    // Output 1 for the granted card, 2000 ms as 16 steps of 125 ms, addressed to terminal 01.
                    Assert.True(peer.Got("\x01S01C1\x02" + "16\x03"));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void PromagReaderTakesTheHexUidLittleEndianAndDropsAFrameWithoutStx()
        {
            // The reader only pushes card frames, so the peer answers no request.
            using (var peer = new Peer(_ => null))
            using (var backend = StartBackend(TestSupport.DeviceDto(10, "PromagMF7", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port}}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    // This frame lacks the leading STX and must yield no identification.
                    peer.Send("B17F3905\r\n\x03");
                    // The pause keeps the bad frame and the good frame apart on the connection.
                    Thread.Sleep(300);
                    // Read as little-endian, 4E61BC00 is 0x00BC614E, which is 12345678.
                    peer.Send("\x02" + "4E61BC00\r\n\x03");

                    Assert.Equal(new[] { "12345678" }, Cards(backend, 1));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void FeigReaderPollsWithCrcFramesAndSwitchesTheRelayForAGrantedCard()
        {
            // Inventory answers: a refused card under a wrong CRC, then the granted card, then none.
            var inventories = new Queue<byte[]>(new[] { new byte[] { 1, 4, 0, 0, 0, 0, 0xB1, 0x7F, 0x39, 0x05 }, new byte[] { 1, 4, 0, 0, 0, 0, 0x4E, 0x61, 0xBC, 0x00 } });
            using (var peer = Peer.OfBytes(request =>
            {
                // A request whose last two bytes are not the CRC of the rest gets no answer.
                if (!Crc(request.Take(request.Length - 2)).SequenceEqual(request.Skip(request.Length - 2)))
                    return null;
                // Byte 1 is the address echoed back and byte 2 is the command; status 0 means
                // success.
                byte command = request[2], status = 0;
                var content = new byte[0];
                var spoil = false;
                if (command == 0x65)
                    content = new byte[] { 3, 4, 1, 0x5A, 80, 0, 0x18 };
                else if (command == 0x80)
                    content = new byte[14];
                else if (command == 0xB0 && inventories.Count > 0)
                {
                    // True only for the first of the two queued inventories, so the refused card
                    // is the one whose frame is spoiled.
                    spoil = inventories.Count == 2;
                    content = inventories.Dequeue();
                }
                else if (command == 0xB0)
                    status = 1;
                // The length byte counts the four header bytes, the content and the two CRC bytes;
                // for example, 10 content bytes give 16.
                var frame = new byte[] { (byte)(6 + content.Length), request[1], command, status }.Concat(content).ToList();
                var crc = Crc(frame);
                // XOR with 0xFF corrupts the low CRC byte, so the reader must reject this frame.
                crc[0] ^= (byte)(spoil ? 0xFF : 0);
                return frame.Concat(crc).ToArray();
            }))
            using (var backend = StartBackend(TestSupport.DeviceDto(11, "FeigCPR", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"RelaisTime\":2000}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    Assert.Equal(new[] { "12345678" }, Cards(backend, 1));
                    // Set outputs 1: red off and green on (00 09), no flashing, 10 for the LEDs, relay 2000 ms / 100.
                    Assert.True(peer.Got(0x0D, 0xFF, 0x71, 0, 9, 0, 0, 0, 10, 0, 20));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void PcProxReaderTurnsEchoAndPromptOffBeforeItTakesCardNumbers()
        {
            // These flags mirror the reader's state and change only when the device manager sends
            // the matching set command.
            var echo = true;
            var prompt = true;
            // The request is split into CRLF-separated commands, and the replies to them are
            // concatenated.
            using (var peer = Peer.OfBytes(request => Peer.Latin1.GetBytes(string.Concat(Peer.Latin1.GetString(request).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Select(command =>
            {
                var reply = echo ? command + "\r\n" : "";
                if (command.EndsWith("?"))
                    reply += "{" + (command.Contains("echo") ? echo : prompt) + "}\r\n";
                else if (command.StartsWith("rfid:dev."))
                    reply += "4.12\r\n";
                else if (command.StartsWith("rfid:cmd.echo="))
                    reply = (echo = bool.Parse(command.Split('=')[1])) ? reply : "";
                else if (command.StartsWith("rfid:cmd.prompt="))
                    prompt = bool.Parse(command.Split('=')[1]);
                // While the prompt is on, every reply ends with the prompt line.
                return reply + (prompt ? "RF IDeas>\r\n" : "");
            })))))
            using (var backend = StartBackend(TestSupport.DeviceDto(12, "RFIDeasPcProx", "LAN", $"{{\"IP\":\"127.0.0.1\",\"Port\":{peer.Port},\"ShouldBeep\":true}}")))
            {
                var deviceManager = TestSupport.StartDeviceManager(backend);
                try
                {
                    // By this point the device manager is expected to have switched both echo and
                    // prompt off.
                    Assert.False(echo || prompt);
                    peer.Send("12345678\r\n");

                    Assert.Equal(new[] { "12345678" }, Cards(backend, 1));
                    // Green LED and a short double beep for the granted card.
                    Assert.True(peer.Got("rfid:out.led=2\r\nrfid:beep.now=2\r\n"));
                }
                finally
                {
                    deviceManager.Stop();
                }
            }
        }

        [Fact]
        public void PcProxWhoseLinkBrokeStillCloses()
        {
            // Queries answer {False}, set commands get null, and any other command gets the
            // version line.
            using (var peer = new Peer(command => command.Contains("?") ? "{False}\r\n" : command.Contains("=") ? null : "4.12\r\n"))
            using (var backend = TestSupport.StartBackend())
            {
                var (settings, eventBroker, service) = TestSupport.Login(backend.Url);
                var client = peer.Client;
                // The reader is built directly on the peer's client rather than through
                // DeviceManager.
                var reader = new RFIDeas.pcProx(service, settings, eventBroker, client, 12, "pcProx", 3000, false);
                reader.Open();
                // The link drops before Close is called, so Close has to cope with a broken
                // connection.
                client.Disconnect();

                // The LED-off command cannot go out, yet the reader is closed, so a reconnect opens it again.
                reader.Close();
                Assert.False(reader.IsOpen);
            }
        }
    }
}
