/*
 * Runs two UdpNetwork sides against each other on loopback ports 50101 and 50102. MISILE_PORT and
 * MISILE_PEER are set only around the MakeUdpRcvThread call. Pump stands in for the game loops,
 * calling both Updates every 5 ms and failing after 3 seconds. Connect does the search handshake.
 * One test then walks through mountain data, winds, a shot and the end of a match, and the other
 * checks disconnection. Dispose closes both sides even after a failed assert.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Misile.Tests
{
    // Two sides on loopback ports, as two copies of the game on one machine.
    public class UdpNetworkTests : IDisposable
    {
        const int WIND_2ND = 8, SEARCHING = 25, CONNECT_REQ = 26, START_GAME = 30, CONNECTING_MASTER = 31,
            START_MAKE_MOUNTAIN2 = 33, ACTUAL_WIND_ACK = 35, CONNECTING_SLAVE = 40, CONNECT_GET_REQ = 41,
            ACTUAL_WIND_1ST = 43, GAME_START = 50, SLAVE_FIRE = 54, DISCONNECTED = 100;
        const int PortA = 50101, PortB = 50102;

        readonly UdpNetwork a = new UdpNetwork();
        readonly UdpNetwork b = new UdpNetwork();

        public void Dispose()
        {
            a.Closing();
            b.Closing();
        }

        static void Open(UdpNetwork side, int port, int peer)
        {
            Environment.SetEnvironmentVariable("MISILE_PORT", port.ToString());
            Environment.SetEnvironmentVariable("MISILE_PEER", "127.0.0.1:" + peer);
            side.MakeUdpRcvThread();
            // Clearing the variables keeps the next side from picking up this side's port and
            // peer.
            Environment.SetEnvironmentVariable("MISILE_PORT", null);
            Environment.SetEnvironmentVariable("MISILE_PEER", null);
        }

        // Both sides' game loops until the condition holds.
        void Pump(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 3000)
            {
                Thread.Sleep(5);
                a.Update();
                b.Update();
            }
            Assert.True(done());
        }

        // a searches first (b not running yet), b's search makes a the child and b the parent.
        void Connect()
        {
            Open(a, PortA, PortB);
            a.SearchSend();
            Thread.Sleep(50);
            a.Update();
            // With no peer answering yet, a stays in SEARCHING after its own search.
            Assert.Equal(SEARCHING, a.Request);
            Open(b, PortB, PortA);
            b.SearchSend();
            Pump(() => a.Request == CONNECT_REQ);
            a.SendConnect(true);
            Pump(() => b.Request == START_GAME);
            Assert.True(b.GParent);
            Assert.False(a.GParent);
            Assert.Equal(START_GAME, a.Request);
        }

        [Fact]
        public void TwoSidesPlayAWholeMatch()
        {
            Connect();
            a.SendConnect(false);
            // The connecting roles are set by hand here, as the game would after START_GAME.
            a.Request = CONNECTING_SLAVE;
            b.Request = CONNECTING_MASTER;
            b.SendMountData();
            Pump(() => a.Request == CONNECT_GET_REQ);
            a.SendMAck();
            Pump(() => b.Request == START_MAKE_MOUNTAIN2);

            byte[,] mnt = new byte[50, 38];
            mnt[3, 7] = 14;
            mnt[49, 37] = 1;
            b.SendActualMData(mnt, new[] { -30, 0, 29 });
            Pump(() => a.Request == ACTUAL_WIND_1ST);
            // The map travels column by column at index x * 38 + y: (3,7) is at 7 + 3 * 38 = 121,
            // and (49,37) is the last cell, 1899.
            Assert.Equal(14, a.RcvMnt[7 + 3 * 38]);
            Assert.Equal(1, a.RcvMnt[1899]);
            // Each wind arrives at 1900 to 1902 as 60 + speed, and 60 minus it gives the mirrored
            // speed: -30 is sent as 30 and read as 60 - 30 = 30.
            Assert.Equal(new[] { 30, 0, -29 }, new[] { 60 - a.RcvMnt[1900], 60 - a.RcvMnt[1901], 60 - a.RcvMnt[1902] });
            a.SendMRAck();
            Pump(() => b.Request == ACTUAL_WIND_ACK);

            a.Request = GAME_START;
            // The receiver gets the angle, power and explosion size, and the last argument arrives
            // as ThreeMode.
            b.Fire(45, 150, 4, true);
            Pump(() => a.Request == SLAVE_FIRE);
            Assert.Equal(new[] { 45, 150, 4 }, new[] { a.RcvRadian, a.RcvPower, a.RcvExPow });
            Assert.True(a.ThreeMode);

            b.SendWind();
            Assert.True(b.windSend);
            Pump(() => a.windReady);
            a.SendWindAck();
            Assert.False(a.windReady);
            // The wind handshake: SendWind sets windSend, a sees windReady and its ack clears it,
            // then b gets windReady with windSend cleared.
            Pump(() => b.windReady && !b.windSend);
            b.SendActualWData(new[] { 5, -7, 30 });
            Assert.False(b.windReady);
            Pump(() => a.Request == WIND_2ND);
            // These winds are stored at RcvMnt[0] to [2] with the same offset, so 5 arrives as 65
            // and reads as -5.
            Assert.Equal(new[] { -5, 7, -30 }, new[] { 60 - a.RcvMnt[0], 60 - a.RcvMnt[1], 60 - a.RcvMnt[2] });

            // a base hit: the parent ends the match, then both close without a disconnect
            b.sendEnd();
            Thread.Sleep(50);
            a.Update();
            a.Closing();
            Thread.Sleep(50);
            b.Update();
            b.Closing();
            Assert.Equal(WIND_2ND, a.Request);
            Assert.NotEqual(DISCONNECTED, b.Request);
            Assert.False(a.RcvThread || b.RcvThread);
            // Binding a UdpClient to the same port would throw SocketException if either socket
            // were still open.
            new UdpClient(PortA).Close();     // the ports are free again
            new UdpClient(PortB).Close();
        }

        [Fact]
        public void TheOpponentGoingGivesDisconnected()
        {
            Connect();
            b.Closing();
            Pump(() => a.Request == DISCONNECTED);
            a.Closing();
            // Closing twice, or closing a side that was never opened, must not throw.
            a.Closing();
            new UdpNetwork().Closing();
            Assert.False(a.RcvThread);
        }
    }
}
