// 外部 RTC SDK (CALTETIX.Rtc.RtcApSdk) のサーバクラスの代替実装。
// 本物の SDK は入手できないため、プログラムが呼ぶメンバだけを持ち、GM (stubs/GmServer) と
// README に書いた行単位の TCP プロトコルで実際に通信する。
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CALTETIX.Rtc.RtcLoggingNet;

namespace CALTETIX.Rtc.RtcApSdk
{
    /// <summary>
    /// サーバ起動イベントハンドラ
    /// </summary>
    public delegate void ServerBootEventHandler(object sender, EventArgs e);

    /// <summary>
    /// ユーザログインイベントハンドラ
    /// </summary>
    public delegate void ServerUserLoginEventHandler(object sender, ServerUserInfoEventArgs e);

    /// <summary>
    /// ユーザログアウトイベントハンドラ
    /// </summary>
    public delegate void ServerUserLogoutEventHandler(object sender, ServerUserInfoEventArgs e);

    /// <summary>
    /// ユーザ情報イベント引数
    /// </summary>
    public class ServerUserInfoEventArgs : EventArgs
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="userID">ユーザID</param>
        public ServerUserInfoEventArgs(string userID)
        {
            this.UserID = userID;
        }

        /// <summary>
        /// ユーザID
        /// </summary>
        public string UserID { get; private set; }
    }

    /// <summary>
    /// 複数話者サーバの基底クラス（GM と TCP で通信する代替実装）
    /// </summary>
    public abstract class RtcApSdkServer : IDisposable
    {
        #region 変数

        /// <summary>
        /// SDK のログ
        /// </summary>
        private LoggingNet logger;

        /// <summary>
        /// GM との接続
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// GM への書き込み
        /// </summary>
        private StreamWriter writer;
        #endregion

        #region イベント

        /// <summary>
        /// サーバ起動イベント
        /// </summary>
        public event ServerBootEventHandler Boot;

        /// <summary>
        /// ユーザログインイベント
        /// </summary>
        public event ServerUserLoginEventHandler UserLogin;

        /// <summary>
        /// ユーザログアウトイベント
        /// </summary>
        public event ServerUserLogoutEventHandler UserLogout;

        /// <summary>
        /// 会議終了イベント
        /// </summary>
        public event EventHandler Terminate;
        #endregion

        #region プロパティ・コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="logFilePath">ログファイルパス</param>
        protected RtcApSdkServer(string logFilePath)
        {
            this.logger = new LoggingNet(logFilePath);
            this.logger.SetfunctionName("RtcApSdkServer");
        }

        /// <summary>
        /// ログ出力レベル
        /// </summary>
        public int LogLevel
        {
            set { this.logger.SetoutLevel(value); }
        }

        /// <summary>
        /// ローカルアドレス
        /// </summary>
        public string LocalAddress { get; set; }

        /// <summary>
        /// ローカルポート下限
        /// </summary>
        public int LocalPortMin { get; set; }

        /// <summary>
        /// ローカルポート上限
        /// </summary>
        public int LocalPortMax { get; set; }

        /// <summary>
        /// GM が割り当てたサーバID
        /// </summary>
        public string ServerID { get; private set; }
        #endregion

        #region メソッド

        /// <summary>
        /// GM に接続して会議に参加する
        /// </summary>
        /// <param name="gmIPAddress">GM のアドレス</param>
        /// <param name="gmPort">GM のポート</param>
        /// <param name="slapID">SlapID</param>
        /// <param name="groupID">グループID</param>
        public void Start(string gmIPAddress, int gmPort, string slapID, string groupID)
        {
            this.client = this.Connect(gmIPAddress, gmPort);
            this.writer = new StreamWriter(this.client.GetStream(), new UTF8Encoding(false));
            this.WriteLine("JOIN " + slapID + " " + groupID);
            this.logger.Information("Joined GM " + gmIPAddress + ":" + gmPort);
            Thread thread = new Thread(this.ReadLines);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// コマンド受信
        /// </summary>
        protected abstract void Receive(int commandID, byte[] data);

        /// <summary>
        /// GM からのコマンド受信
        /// </summary>
        protected abstract void GMReceive(int commandID, byte[] data);

        /// <summary>
        /// 指定ユーザ・サーバにコマンドを送信する
        /// </summary>
        protected void Send(string[] userIDs, string[] serverIDs, int commandID, byte[] data)
        {
            this.WriteLine("SEND " + JoinIDs(userIDs) + " " + JoinIDs(serverIDs) + " " + commandID + " " + Convert.ToBase64String(data));
        }

        /// <summary>
        /// 指定ユーザ・サーバに文字列（UTF-8）を送信する
        /// </summary>
        protected void Send(string[] userIDs, string[] serverIDs, int commandID, string data)
        {
            this.Send(userIDs, serverIDs, commandID, Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// GM との接続を閉じる
        /// </summary>
        public virtual void Dispose()
        {
            if (this.client != null)
            {
                this.client.Close();
            }
        }

        /// <summary>
        /// GM に接続する（ローカルアドレス指定時は範囲内の空きポートに割り当てる）
        /// </summary>
        private TcpClient Connect(string host, int port)
        {
            if (string.IsNullOrEmpty(this.LocalAddress))
            {
                return new TcpClient(host, port);
            }

            for (int localPort = this.LocalPortMin; ; localPort++)
            {
                try
                {
                    TcpClient tcpClient = new TcpClient(new IPEndPoint(IPAddress.Parse(this.LocalAddress), localPort));
                    tcpClient.Connect(host, port);
                    return tcpClient;
                }
                catch (SocketException) when (localPort < this.LocalPortMax)
                {
                }
            }
        }

        /// <summary>
        /// GM からの行を読み、イベントと受信処理を呼び出す
        /// </summary>
        private void ReadLines()
        {
            try
            {
                StreamReader reader = new StreamReader(this.client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] fields = line.Split(' ');
                    switch (fields[0])
                    {
                        case "BOOT":
                            this.ServerID = fields[1];
                            this.Boot?.Invoke(this, EventArgs.Empty);
                            break;
                        case "LOGIN":
                            this.UserLogin?.Invoke(this, new ServerUserInfoEventArgs(fields[1]));
                            break;
                        case "LOGOUT":
                            this.UserLogout?.Invoke(this, new ServerUserInfoEventArgs(fields[1]));
                            break;
                        case "RECV":
                            this.Receive(int.Parse(fields[1]), Convert.FromBase64String(fields[2]));
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }

            this.logger.Information("Connection to GM is closed");
            this.Terminate?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// GM に 1 行書き込む
        /// </summary>
        private void WriteLine(string line)
        {
            lock (this.writer)
            {
                this.writer.Write(line + "\n");
                this.writer.Flush();
            }
        }

        /// <summary>
        /// ID をカンマ区切りにする（空は "-"）
        /// </summary>
        private static string JoinIDs(string[] ids)
        {
            return ids == null || ids.Length == 0 ? "-" : string.Join(",", ids);
        }
        #endregion
    }
}
