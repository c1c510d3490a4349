/*
 * Runs a two-player UDP link with one fixed peer. A background thread only queues incoming
 * datagrams, and Update, called from the game thread, drains the queue and turns each datagram
 * into a new Request state or stored peer data. The first byte of every datagram picks its type.
 * The Send methods build such datagrams and mostly move Request to the state that waits for the
 * matching reply. Most incoming types change Request only when it already holds the expected
 * state, so repeated or out-of-order packets are ignored. MakeUdpRcvThread must run before any
 * send, and Closing stops both sending and draining.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Misile
{
    class UdpNetwork
    {
        //  リクエストの定義（Stageと同じ値）
        const int WIND_2ND = 8;
        const int SEARCHING = 25;
        const int CONNECT_REQ = 26;
        const int START_GAME = 30;
        const int MOUNT_WAIT = 32;          // 親: 地形送付の返事待ち
        const int START_MAKE_MOUNTAIN2 = 33;
        const int ACTUAL_MDATA_WAIT = 34;   // 親: 地形データ受信の返事待ち
        const int ACTUAL_WIND_ACK = 35;
        const int CONNECTING_SLAVE = 40;
        const int CONNECT_GET_REQ = 41;
        const int MACK_WAIT = 42;           // 子: 地形データ待ち
        const int ACTUAL_WIND_1ST = 43;
        const int SLAVE_FIRE = 54;
        const int DISCONNECTED = 100;
        //  電文の種類（先頭1バイト）
        const byte SEARCH = 1;
        const byte CONNECT = 2;
        const byte MOUNT = 3;
        const byte MACK = 4;
        const byte MDATA = 5;
        const byte MRACK = 6;
        const byte FIRE = 7;
        const byte WIND = 8;
        const byte WACK = 9;
        const byte WDATA = 10;
        const byte END = 11;
        const byte BYE = 12;

        public int Request { get; set; }        // ゲームのリクエスト
        public bool GParent { get; set; }       // 親（地形を作る側）
        public bool RcvThread { get; private set; }   // 受信スレッド動作中

        // 相手から受け取ったデータ
        public byte[] RcvMnt = new byte[50 * 38 + 3];   // 地形 + 風速
        public int RcvRadian;
        public int RcvPower;
        public byte RcvExPow;
        public bool ThreeMode;
        public bool windReady;      // 風速同期の返事が来た
        public bool windSend;       // 風速同期を送った

        /// <summary>
        /// Decides whether Closing sends BYE and whether a received BYE sets DISCONNECTED; END in
        /// either direction clears it, so a normal finish is not reported as a disconnect.
        /// </summary>
        private bool connected;     // 対戦相手と接続中
        private UdpClient udp;
        private IPEndPoint peer;
        private ConcurrentQueue<byte[]> rcvQueue;

        //  自分のポート(MISILE_PORT)を開き、受信スレッドを起動する
        public void MakeUdpRcvThread()
        {
            string port = Environment.GetEnvironmentVariable("MISILE_PORT") ?? "50001";
            string peerName = Environment.GetEnvironmentVariable("MISILE_PEER") ?? "127.0.0.1:50002";
            int colon = peerName.LastIndexOf(':');
            IPAddress adr = Array.Find(Dns.GetHostAddresses(peerName.Substring(0, colon)), a => a.AddressFamily == AddressFamily.InterNetwork);
            peer = new IPEndPoint(adr, int.Parse(peerName.Substring(colon + 1)));

            UdpClient client = new UdpClient(int.Parse(port));
            ConcurrentQueue<byte[]> queue = new ConcurrentQueue<byte[]>();
            udp = client;
            rcvQueue = queue;
            // The thread gets the client and queue as arguments and never reads the fields; as a
            // background thread it does not keep the process alive.
            Thread thread = new Thread(() => RcvLoop(client, queue));
            thread.IsBackground = true;
            thread.Start();
            // Set only after the thread starts, and Update tests it before touching the queue, so
            // Update does nothing before this call or after Closing.
            RcvThread = true;
        }

        //  受信スレッド: 受け取った電文を溜めるだけ。処理はUpdateでゲームのスレッドが行う
        private static void RcvLoop(UdpClient client, ConcurrentQueue<byte[]> queue)
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                try
                {
                    // Whole datagrams are queued from any sender, since the source address is not
                    // compared with peer.
                    queue.Enqueue(client.Receive(ref from));
                }
                catch (SocketException e)
                {
                    // 相手が起動していない通知(Windows)は無視、ソケットを閉じたら終わり
                    if (e.SocketErrorCode != SocketError.ConnectionReset) return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        //  毎フレーム呼ばれる: 受信した電文をリクエストに反映する
        public void Update()
        {
            byte[] msg;
            // Drains everything queued since the last frame in arrival order, so one call can make
            // several state changes.
            while (RcvThread && rcvQueue.TryDequeue(out msg))
            {
                switch (msg[0])
                {
                    // Both sides search; a side that hears SEARCH while searching moves to
                    // CONNECT_REQ, and a side that hears CONNECT while searching becomes parent.
                    case SEARCH:        // 探している相手がいた → 子になる
                        if (Request == SEARCHING) Request = CONNECT_REQ;
                        break;
                    case CONNECT:       // 子からの接続 → 親になる
                        if (Request == SEARCHING)
                        {
                            GParent = true;
                            connected = true;
                            Request = START_GAME;
                        }
                        break;
                    case MOUNT:
                        if (Request == START_GAME || Request == CONNECTING_SLAVE) Request = CONNECT_GET_REQ;
                        break;
                    case MACK:
                        if (Request == MOUNT_WAIT) Request = START_MAKE_MOUNTAIN2;
                        break;
                    case MDATA:
                        if (Request == MACK_WAIT)
                        {
                            // Copies datagram bytes 1 to 1903, the terrain and wind, into RcvMnt.
                            Array.Copy(msg, 1, RcvMnt, 0, RcvMnt.Length);
                            Request = ACTUAL_WIND_1ST;
                        }
                        break;
                    case MRACK:
                        if (Request == ACTUAL_MDATA_WAIT) Request = ACTUAL_WIND_ACK;
                        break;
                    // Accepted in any state; each value arrived as one byte, so it is 0 to 255.
                    case FIRE:          // 相手の発射
                        RcvRadian = msg[1];
                        RcvPower = msg[2];
                        RcvExPow = msg[3];
                        ThreeMode = msg[4] != 0;
                        Request = SLAVE_FIRE;
                        break;
                    case WIND:
                        windReady = true;
                        break;
                    case WACK:
                        windReady = true;
                        windSend = false;
                        break;
                    case WDATA:
                        // Only three wind bytes arrive, and they land in RcvMnt[0..2], not in the
                        // wind slot at 1900 that MDATA fills.
                        Array.Copy(msg, 1, RcvMnt, 0, 3);
                        Request = WIND_2ND;
                        break;
                    case END:           // 対戦終了
                        connected = false;
                        break;
                    case BYE:           // 相手がいなくなった
                        // A BYE that comes after END, or before any connection, is ignored.
                        if (connected)
                        {
                            connected = false;
                            Request = DISCONNECTED;
                        }
                        break;
                }
            }
        }

        private void Send(params byte[] msg)
        {
            udp.Send(msg, msg.Length, peer);
        }

        //  風速を相手から見た値(反転)で 60 + CSpeed を詰める
        private static void PutWind(byte[] msg, int offset, int[] CSpeed)
        {
            // The offset of 60 lets small negative speeds fit in a byte: -5 becomes 55 and 5
            // becomes 65.
            for (int i = 0; i < 3; i++)
                msg[offset + i] = (byte)(60 + CSpeed[i]);
        }

        public void SearchSend()
        {
            Request = SEARCHING;
            Send(SEARCH);
        }

        public void SendConnect(bool first)
        {
            Send(CONNECT);
            // Only a first CONNECT makes this side the child and starts the game; other calls just
            // resend the packet.
            if (first)
            {
                GParent = false;
                connected = true;
                Request = START_GAME;
            }
        }

        public void SendMountData()
        {
            Send(MOUNT);
            Request = MOUNT_WAIT;
        }

        public void SendMAck()
        {
            Send(MACK);
            Request = MACK_WAIT;
        }

        //  地形(Mnt[i,j] → j + i*38)と風速を送る
        public void SendActualMData(byte[,] Mnt, int[] CSpeed)
        {
            // 1904 bytes: the type byte, 1900 terrain bytes and three wind bytes.
            byte[] msg = new byte[1 + RcvMnt.Length];
            msg[0] = MDATA;
            for (int i = 0; i < 50; i++)
                for (int j = 0; j < 38; j++)
                    msg[1 + j + i * 38] = Mnt[i, j];
            PutWind(msg, 1 + 50 * 38, CSpeed);
            Send(msg);
            Request = ACTUAL_MDATA_WAIT;
        }

        public void SendMRAck()
        {
            Send(MRACK);
        }

        public void Fire(int radian, int power, byte expow, bool three)
        {
            // Only the low 8 bits of radian and power are sent, so 300 arrives as 44.
            Send(FIRE, (byte)radian, (byte)power, expow, three ? (byte)1 : (byte)0);
        }

        public void SendWind()
        {
            Send(WIND);
            // windSend stays true until a WACK arrives; a WIND from the peer sets only windReady.
            windSend = true;
        }

        public void SendWindAck()
        {
            Send(WACK);
            // Clearing windReady, which a received WIND or WACK sets, lets the next reply be
            // noticed.
            windReady = false;
        }

        public void SendActualWData(int[] CSpeed)
        {
            byte[] msg = new byte[4];
            msg[0] = WDATA;
            PutWind(msg, 1, CSpeed);
            Send(msg);
            windReady = false;
        }

        public void sendEnd()
        {
            Send(END);
            // With connected cleared, a later Closing sends no BYE.
            connected = false;
        }

        //  相手に切断を伝え、ポートを解放して受信スレッドを終わらせる
        public void Closing()
        {
            // Returns if the link was never opened or is already closed, so repeated calls do
            // nothing.
            if (!RcvThread) return;
            if (connected) Send(BYE);
            connected = false;
            // Closing the socket makes the blocked Receive throw, which ends RcvLoop.
            udp.Close();
            RcvThread = false;
        }
    }
}
