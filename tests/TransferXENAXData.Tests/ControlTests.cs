/*
 * These tests check how a transfer ends when the controller misbehaves or the caller steps in:
 * cancel, no answer, an unknown platform, a dropped connection, and a bad or repeated start. Most
 * of them open a bare TcpListener on port 0 to play a silent or scripted peer, or start the
 * StandInController over TCP. They drive the transfer through Run.Transfer, whose Outcome gives
 * the errors raised and whether it finished. The error codes checked are 99 for cancel, 96 for no
 * answer, 85 for an unknown platform, 94 for a closed connection, 95 for null data and 93 for a
 * port nobody listens on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TransferXENAXData;
using XenaxStandIn;
using Xunit;

namespace TransferXENAXData.Tests
{
    public class ControlTests
    {
        [Fact]
        public void CancelReportsItAndClosesTheConnection()
        {
            // This listener accepts the connection but never writes, so the transfer keeps waiting
            // for its first reply.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            ITransfer transfer = new TransferXENAX("127.0.0.1", Port(silent)).LoadSMU();
            List<TransferXENAXError> errors = new List<TransferXENAXError>();
            transfer.OnError += (t, e) => errors.Add(e);
            transfer.Start(new List<List<string>> { Run.SRecords(3) });
            using (TcpClient peer = silent.AcceptTcpClient())
            {
                transfer.Cancel();

                Assert.Equal("99 - Canceled by User", Assert.Single(errors).ToString());
                peer.ReceiveTimeout = 5000;
                // ReadToEnd returns only once the library closes its side. The check therefore
                // proves both that "LSMU" with its CR was the only thing sent and that Cancel
                // closed the connection. The 5 s timeout makes a socket left open throw instead of
                // hanging the test.
                Assert.Equal("LSMU\r", new StreamReader(peer.GetStream()).ReadToEnd());
            }
            silent.Stop();
        }

        [Fact]
        public void AControllerThatDoesNotAnswerTimesOut()
        {
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            TransferXENAX xenax = new TransferXENAX("127.0.0.1", Port(silent));

            // Both transfers connect to the same silent listener one after the other, and each
            // must end with 96.
            Outcome firmware = Run.Transfer(xenax.LoadFirmware(), new List<List<string>> { Run.SRecords(3) });
            Outcome reset = Run.Transfer(xenax.ResetController(), new List<List<string>> { new List<string>() });

            Assert.Equal(96, Assert.Single(firmware.Errors).ErrorCode);
            Assert.Equal(96, Assert.Single(reset.Errors).ErrorCode);
            silent.Stop();
        }

        [Fact]
        public async Task AnUnknownServoTypeIsRefused()
        {
            using (StandInController controller = new StandInController("Xvi 99V9", 1))
            {
                controller.StartTcp(0);

                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).LoadBusmodule(), new List<List<string>> { Run.SRecords(3) });

                Assert.Equal("85 - Unknown Platform", Assert.Single(outcome.Errors).ToString());
                Assert.False(outcome.Finished);
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The second half plays the bootloader by hand: after the first command it names the
            // platform T:Xvi99V9. An empty ReadToEnd shows the library sent nothing more before
            // closing.
            Task<string> bootloader = Run.Peer(listener, s =>
            {
                Run.Command(s);
                Run.Reply(s, "T:Xvi99V9");
                return new StreamReader(s).ReadToEnd();
            });

            Outcome firmware = Run.Transfer(new TransferXENAX("127.0.0.1", Port(listener)).LoadFirmware(), new List<List<string>> { Run.SRecords(3) });

            Assert.Equal("85 - Unknown Platform", Assert.Single(firmware.Errors).ToString());
            Assert.Equal("", await bootloader);
            listener.Stop();
        }

        [Fact]
        public void AControllerThatClosesTheConnectionEndsTheTransfer()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TransferXENAX xenax = new TransferXENAX("127.0.0.1", Port(listener));

            // Three peers close at different points: right after reading the command, partway
            // through the Ready reply, and during the application listing that follows the prompt.
            // Each Peer is set up before its Transfer so that the next accept pairs with it.
            Run.Peer(listener, s => Run.Command(s));
            Outcome beforeReply = Run.Transfer(xenax.LoadSMU(), new List<List<string>> { Run.SRecords(3) });
            Run.Peer(listener, s => { Run.Reply(s, Run.Command(s) + "\r\nRea"); return ""; });
            Outcome inReply = Run.Transfer(xenax.LoadSMU(), new List<List<string>> { Run.SRecords(3) });
            Run.Peer(listener, s =>
            {
                Run.Reply(s, Run.Command(s) + "\r\n>\r\n");
                Run.Command(s);
                Run.Reply(s, ">IL\r\nP1 L1");
                return "";
            });
            Outcome inListing = Run.Transfer(xenax.GetApplication(), new List<List<string>> { new List<string>() });

            foreach (Outcome outcome in new[] { beforeReply, inReply, inListing })
            {
                Assert.Equal(94, Assert.Single(outcome.Errors).ErrorCode);
                Assert.False(outcome.Finished);
            }
            listener.Stop();
        }

        [Fact]
        public void StartChecksItsDataAndRunsOnce()
        {
            // Starting and stopping a listener on port 0 leaves a port that nobody listens on, so
            // the connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = Port(closed);
            closed.Stop();
            ITransfer unstarted = new TransferXENAX("127.0.0.1", port).LoadSMU();
            ITransfer refused = new TransferXENAX("127.0.0.1", port).LoadSMU();

            // Null data is reported through OnError as 95 rather than thrown. A transfer that has
            // already run throws InvalidOperationException on a second Start.
            Outcome nullData = Run.Transfer(unstarted, null);
            Outcome outcome = Run.Transfer(refused, new List<List<string>> { Run.SRecords(3) });

            Assert.Equal(95, Assert.Single(nullData.Errors).ErrorCode);
            Assert.Equal(93, Assert.Single(outcome.Errors).ErrorCode);
            Assert.Throws<InvalidOperationException>(() => refused.Start(new List<List<string>> { Run.SRecords(3) }));
            unstarted.Dispose();
        }

        [Fact]
        public void GetApplicationIsNotBuiltForSerial()
        {
            // For a serial TransferXENAX, GetApplication throws at once, before any Start.
            Assert.Throws<NotImplementedException>(() => new TransferXENAX("COM7").GetApplication());
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; this reads back which one it chose.
        /// </summary>
        private static int Port(TcpListener listener)
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
