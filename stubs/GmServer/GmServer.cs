// 会議のグループマネージャ (GM) の代替実装。`GmServer.exe <port>` で 127.0.0.1 だけで待ち受け、
// ホワイトボードマネージャ 1 つと任意数の会議クライアントの間で README に書いた行を中継する。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CALTETIX.Rtc.Gm
{
    /// <summary>
    /// GM の代替サーバ
    /// </summary>
    public class GmServer
    {
        #region 変数

        /// <summary>
        /// 待ち受け
        /// </summary>
        private TcpListener listener;

        /// <summary>
        /// 開いている接続
        /// </summary>
        private List<TcpClient> connections = new List<TcpClient>();

        /// <summary>
        /// ログイン中のクライアント（ユーザID → 書き込み先）
        /// </summary>
        private Dictionary<string, StreamWriter> clients = new Dictionary<string, StreamWriter>();

        /// <summary>
        /// マネージャへの書き込み先
        /// </summary>
        private StreamWriter manager;

        /// <summary>
        /// マネージャに割り当てたサーバID
        /// </summary>
        private string serverID;
        #endregion

        #region メソッド

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="port">待ち受けポート（0 は空きポート）</param>
        public GmServer(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// 待ち受けポート
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)this.listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// エントリポイント
        /// </summary>
        public static void Main(string[] args)
        {
            GmServer server = new GmServer(int.Parse(args[0]));
            server.Start();
            Console.WriteLine("GM listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 待ち受けを開始する
        /// </summary>
        public void Start()
        {
            this.listener.Start();
            Thread thread = new Thread(this.Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// 待ち受けを止め、すべての接続を閉じる
        /// </summary>
        public void Stop()
        {
            this.listener.Stop();
            lock (this)
            {
                this.connections.ForEach(c => c.Close());
            }
        }

        /// <summary>
        /// 接続を受け付ける
        /// </summary>
        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient connection = this.listener.AcceptTcpClient();
                    lock (this)
                    {
                        this.connections.Add(connection);
                    }

                    Thread thread = new Thread(() => this.Serve(connection));
                    thread.IsBackground = true;
                    thread.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// 1 つの接続の行を処理する（最初の行が JOIN ならマネージャ、LOGIN ならクライアント）
        /// </summary>
        private void Serve(TcpClient connection)
        {
            string userID = null;
            try
            {
                StreamReader reader = new StreamReader(connection.GetStream(), Encoding.UTF8);
                StreamWriter writer = new StreamWriter(connection.GetStream(), new UTF8Encoding(false));
                string line = reader.ReadLine();
                string[] fields = (line ?? string.Empty).Split(' ');
                if (fields[0] == "JOIN")
                {
                    lock (this)
                    {
                        this.manager = writer;
                        this.serverID = Guid.NewGuid().ToString("N");
                    }

                    Write(writer, "BOOT " + this.serverID);
                }
                else if (fields[0] == "LOGIN" && fields.Length > 1)
                {
                    userID = fields[1];
                    lock (this)
                    {
                        this.clients[userID] = writer;
                    }

                    Write(this.manager, "LOGIN " + userID);
                }
                else
                {
                    return;
                }

                while ((line = reader.ReadLine()) != null)
                {
                    fields = line.Split(' ');
                    if (userID != null && fields[0] == "SEND" && fields.Length == 3)
                    {
                        Write(this.manager, "RECV " + fields[1] + " " + fields[2]);
                    }
                    else if (userID == null && fields[0] == "SEND" && fields.Length == 5)
                    {
                        this.Route(fields[1].Split(','), fields[2].Split(','), "RECV " + fields[3] + " " + fields[4]);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                connection.Close();
                if (userID != null)
                {
                    lock (this)
                    {
                        this.clients.Remove(userID);
                    }

                    Write(this.manager, "LOGOUT " + userID);
                }
            }
        }

        /// <summary>
        /// マネージャからの送信を、名指しのクライアントと（サーバID 指定時は）全クライアントへ届ける
        /// </summary>
        private void Route(string[] userIDs, string[] serverIDs, string line)
        {
            List<StreamWriter> targets;
            lock (this)
            {
                targets = serverIDs.Contains(this.serverID)
                    ? this.clients.Values.ToList()
                    : userIDs.Where(this.clients.ContainsKey).Select(id => this.clients[id]).ToList();
            }

            targets.ForEach(writer => Write(writer, line));
        }

        /// <summary>
        /// 1 行書き込む（閉じた接続は無視する）
        /// </summary>
        private static void Write(StreamWriter writer, string line)
        {
            if (writer == null)
            {
                return;
            }

            lock (writer)
            {
                try
                {
                    writer.Write(line + "\n");
                    writer.Flush();
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }
        #endregion
    }
}
