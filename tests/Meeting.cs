using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CALTETIX.Rtc.Gm;
using CALTETIX.Softphone.DataMeeting.Common;
using CALTETIX.Softphone.DataMeeting.Whiteboard;
using Xunit;

namespace CALTETIX.Softphone.DataMeeting.Tests
{
    /// <summary>
    /// GM の代替と、別プロセスで起動した WhiteboardManager.exe からなる会議
    /// </summary>
    public class Meeting : IDisposable
    {
        /// <summary>
        /// GM
        /// </summary>
        public readonly GmServer Gm = new GmServer(0);

        /// <summary>
        /// 作業フォルダ（ログとユーザのアプリケーションデータ）
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// WhiteboardManager のプロセス
        /// </summary>
        public readonly Process Manager;

        /// <summary>
        /// 起動して、マネージャが GM に参加するまで待つ
        /// </summary>
        /// <param name="arguments">追加の起動引数</param>
        /// <param name="waitForJoin">参加を待つか</param>
        public Meeting(string arguments = "", bool waitForJoin = true)
        {
            // The GM is started before the manager process is launched, so the manager can reach
            // it at Gm.Port when it tries to join.
            this.Gm.Start();
            Directory.CreateDirectory(this.Folder);
            // Passes key=value arguments: the GM address and port, the slap and group IDs, and the
            // work folder with a trailing slash as log path, so the log is expected at
            // Folder/WhiteboardManager.log (see Log); extra arguments such as "LogLevel=x" are
            // appended last.
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format(
                "\"{0}\" GmIPAddoress=127.0.0.1 GmPort={1} SlapID=slap GroupID=group LogFilePath={2}/ {3}",
                typeof(WhiteboardManager).Assembly.Location, this.Gm.Port, this.Folder, arguments));
            // EnvironmentVariables only apply to the started process when UseShellExecute is
            // false.
            start.UseShellExecute = false;
            // Points the manager's XDG data folder into the work folder, so data kept there
            // (CacheFolderCount looks for WhiteboardCache) lies under the folder that Dispose
            // deletes.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(this.Folder, "data");
            this.Manager = Process.Start(start);
            if (waitForJoin)
            {
                // A throwaway client asks for the document list every 0.5 s, up to 60 times (about
                // 30 s); an answer means the manager has joined the GM and handles requests. The
                // probe's connection is closed before the test's own clients log in.
                using (Client probe = new Client(this.Gm.Port, "probe"))
                {
                    Assert.True(probe.Poll(60), "the manager never joined");
                }
            }
        }

        /// <summary>
        /// ログファイルの内容
        /// </summary>
        public string Log
        {
            // Read fresh on each access, so assertions see whatever the manager has written so
            // far; File.ReadAllText throws if the log file does not exist yet.
            get { return File.ReadAllText(Path.Combine(this.Folder, "WhiteboardManager.log")); }
        }

        /// <summary>
        /// キャッシュフォルダの数
        /// </summary>
        public int CacheFolderCount
        {
            // Counts directories named exactly WhiteboardCache at any depth under the work folder,
            // including the data folder set through XDG_DATA_HOME.
            get { return Directory.GetDirectories(this.Folder, "WhiteboardCache", SearchOption.AllDirectories).Length; }
        }

        /// <summary>
        /// ホワイトボードのページ情報（シリアライズ済み）
        /// </summary>
        public static string Page(string docId, int pageNum)
        {
            // GId "group" matches the GroupID that the constructor passes to the manager.
            return new PageInfo { GId = "group", DocId = docId, PageNum = pageNum }.Serialize();
        }

        /// <summary>
        /// 受信データから次のシリアライズ済みデータを読む
        /// </summary>
        public static T Read<T>(BinaryReader reader) where T : class
        {
            // Reads one length-prefixed string, the form that BinaryWriter.Write(string) produces
            // in Client.Send, and deserializes it as T; the reader is left just after it, so the
            // next part can be read.
            return (T)SerializableData.Desirialize(reader.ReadString(), typeof(T));
        }

        /// <summary>
        /// クライアントをログインさせ、ドキュメントリストを受け取るまで待つ
        /// </summary>
        public Client Login(string userId)
        {
            // Requesting the document list and waiting for it shows that the manager has seen this
            // user; Expect drops anything queued before the list, such as lock notices sent on
            // login.
            Client client = new Client(this.Gm.Port, userId);
            client.Send(WhiteboardMessageType.REQUEST_GET_DOCUMENTLIST, client.User.Serialize());
            client.Expect(WhiteboardMessageType.NOTIFY_DOCUMENTLIST);
            return client;
        }

        /// <summary>
        /// 終了する
        /// </summary>
        public void Dispose()
        {
            // Stopping the GM is what ends the manager in GmStop_EndsTheMeeting; the manager gets
            // 20 s to exit before it is killed.
            this.Gm.Stop();
            if (!this.Manager.WaitForExit(20000))
            {
                this.Manager.Kill();
            }

            // Deleted recursively, and only after the process is gone, taking the log and the
            // manager's data folder with it.
            Directory.Delete(this.Folder, true);
        }
    }

    /// <summary>
    /// GM に接続する会議クライアント
    /// </summary>
    public class Client : IDisposable
    {
        /// <summary>
        /// GM との接続
        /// </summary>
        private TcpClient connection;

        /// <summary>
        /// 受信したメッセージ
        /// </summary>
        private BlockingCollection<Tuple<WhiteboardMessageType, byte[]>> received = new BlockingCollection<Tuple<WhiteboardMessageType, byte[]>>();

        /// <summary>
        /// GM にログインする
        /// </summary>
        public Client(int port, string userId)
        {
            // Only the ID is set; the serialized form of User is the payload of
            // REQUEST_GET_DOCUMENTLIST and other requests.
            this.User = new UserInfo { Id = userId };
            this.connection = new TcpClient("127.0.0.1", port);
            // The first line names the user to the GM; every later line is a SEND.
            this.Write("LOGIN " + userId);
            // Replies are read on a background thread, so the constructor returns at once and a
            // blocked read does not keep the test process alive.
            Thread thread = new Thread(this.Read);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// このクライアントのユーザ情報
        /// </summary>
        public UserInfo User { get; private set; }

        /// <summary>
        /// コマンドを送る（string と int は BinaryWriter で、byte[] はそのまま）
        /// </summary>
        public void Send(WhiteboardMessageType type, params object[] parts)
        {
            // Parts are written in order: a string as BinaryWriter's length-prefixed UTF-8, an int
            // as 4 little-endian bytes, and anything else cast to byte[] with no length, so the
            // receiver must know its size. For example, the parts ("ab", 3) give the bytes 02 61
            // 62 03 00 00 00.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            foreach (object part in parts)
            {
                if (part is string)
                {
                    writer.Write((string)part);
                }
                else if (part is int)
                {
                    writer.Write((int)part);
                }
                else
                {
                    writer.Write((byte[])part);
                }
            }

            // The whole payload travels as one Base64 field, because the line is split on spaces
            // and ends at a newline; the type is sent as its integer value.
            this.Write("SEND " + (int)type + " " + Convert.ToBase64String(stream.ToArray()));
        }

        /// <summary>
        /// 次のメッセージの種別（時間内に無ければ null）
        /// </summary>
        public WhiteboardMessageType? Next(int milliseconds = 20000)
        {
            Tuple<WhiteboardMessageType, byte[]> message;
            // Takes the message out of the queue and drops its payload, returning only the type;
            // messages come out in arrival order, since BlockingCollection is backed by a queue by
            // default.
            return this.received.TryTake(out message, milliseconds) ? message.Item1 : (WhiteboardMessageType?)null;
        }

        /// <summary>
        /// 指定種別のメッセージまで読み飛ばし、その内容を返す
        /// </summary>
        public BinaryReader Expect(WhiteboardMessageType type)
        {
            Tuple<WhiteboardMessageType, byte[]> message;
            // Each wait allows 20 s for the next message, so the total can run longer while
            // unrelated messages keep arriving. Messages of other types are discarded for good,
            // and a later Expect or Next cannot see them.
            while (this.received.TryTake(out message, 20000))
            {
                if (message.Item1 == type)
                {
                    return new BinaryReader(new MemoryStream(message.Item2));
                }
            }

            // Also reached after the read thread has ended, because nothing more is ever added and
            // each take just times out.
            throw new TimeoutException(type + " never came");
        }

        /// <summary>
        /// マネージャが答えるまでドキュメントリストを要求する（0.5 秒ごと）
        /// </summary>
        public bool Poll(int tries)
        {
            // Each try sends a fresh request and waits 0.5 s for whatever message comes next. A
            // late reply to an earlier try, or any other message type, does not end the loop;
            // Poll(60) waits about 30 s before returning false.
            for (int i = 0; i < tries; i++)
            {
                this.Send(WhiteboardMessageType.REQUEST_GET_DOCUMENTLIST, this.User.Serialize());
                if (this.Next(500) == WhiteboardMessageType.NOTIFY_DOCUMENTLIST)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 切断する（GM はログアウトを通知する）
        /// </summary>
        public void Dispose()
        {
            // Closing the socket also ends the Read thread, through end of stream or one of the
            // exceptions it catches.
            this.connection.Close();
        }

        /// <summary>
        /// 1 行送る
        /// </summary>
        private void Write(string line)
        {
            // Lines are UTF-8 with a bare \n terminator, written straight to the socket stream.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            this.connection.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// GM からの RECV 行を受信キューに入れる
        /// </summary>
        private void Read()
        {
            // Runs until the GM closes the connection (ReadLine gives null) or Dispose closes it
            // (IOException or ObjectDisposedException). The queue is never marked complete, so
            // takes after that simply time out.
            try
            {
                StreamReader reader = new StreamReader(this.connection.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Expects "RECV <type> <base64>": the first field is not checked, the second
                    // becomes the message type and the third is decoded as the payload.
                    string[] fields = line.Split(' ');
                    this.received.Add(Tuple.Create((WhiteboardMessageType)int.Parse(fields[1]), Convert.FromBase64String(fields[2])));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
