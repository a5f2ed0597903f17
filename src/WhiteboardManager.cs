/*
 * Runs the server side of a shared whiteboard session. Each incoming command ID is looked up in a
 * dispatch table, and the matching handler unpacks length-prefixed strings with a BinaryReader,
 * deserializes them, updates shared state and replies or broadcasts through base.Send. The shared
 * state is the document list, the currently shared page, the single lock holder, the page files
 * held by CacheManager and the drawing history held by CatchupManager. On boot a one-page blank
 * whiteboard document is registered and made the shared page, so the sync-page and add-page
 * requests have a page and a whiteboard entry to work from. Uploaded documents are listed as
 * REGISTERING until the uploader's finish message switches them to SHARE.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CALTETIX.Rtc.RtcApSdk;
using CALTETIX.Rtc.RtcLoggingNet;
using CALTETIX.Softphone.DataMeeting.Common;

using System.Windows.Forms;
using System.IO;

namespace CALTETIX.Softphone.DataMeeting.Whiteboard
{
    /// <summary>
    /// 複数話者サーバ（ホワイトボード）
    /// </summary>
    public class WhiteboardManager : RtcApSdkServer
    {
        #region 変数

        /// <summary>
        /// データ受信用の戻り値のないデリゲート
        /// </summary>
        /// <param name="data">データ部</param>
        private delegate void ReceiveHandler(byte[] data);

        /// <summary>
        /// ホワイトボード本体データ格納フォルダ
        /// </summary>
        private static string WHITEBOARD_DATA_FOLDER = "whiteboard";

        /// <summary>
        /// ページ画像ファイル名
        /// </summary>
        private static string WHITEBOARD_TMP_PAGE_FILE = "page_tmp.swf";

        /// <summary>
        /// 描画情報ファイル名
        /// </summary>
        private static string WHITEBOARD_TMP_DRAW_FILE = "share_tmp.xml";

        /// <summary>
        /// WhiteboardManager設定値
        /// </summary>
        private WhiteboardManagerSettings settings = new WhiteboardManagerSettings();

        /// <summary>
        /// キャッシュ管理
        /// </summary>
        private CacheManager cacheManager;

        /// <summary>
        /// ドキュメントリスト
        /// </summary>
        private List<DocumentInfo> documentList = new List<DocumentInfo>();

        /// <summary>
        /// 現在共有されているページ
        /// </summary>
        private PageInfo currentPageInfo;

        /// <summary>
        /// キャッチアップ管理
        /// </summary>
        private CatchupManager catchupManager = new CatchupManager();

        /// <summary>
        /// 現在ロックしているユーザ
        /// </summary>
        private UserInfo lockUserInfo;

        /// <summary>
        /// キャッシュフォルダ
        /// </summary>
        private string cacheFolder = string.Empty;

        /// <summary>
        /// グループID
        /// </summary>
        private string gId = string.Empty;

        /// <summary>
        /// 登録可能ドキュメント数
        /// </summary>
        private int maxRegisterCount = 16;

        /// <summary>
        /// RtcLoggingNetオブジェクト
        /// </summary>
        private LoggingNet logger;

        /// <summary>
        /// 受信処理用Dictionary
        /// </summary>
        private Dictionary<WhiteboardMessageType, ReceiveHandler> receiveMethods = new Dictionary<WhiteboardMessageType, ReceiveHandler>();
        #endregion

        #region コンストラクタ・デストラクタ
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="args">引数</param>
        public WhiteboardManager(StartArgument args)
            : base(args.LogFilePath + "WhiteboardManager")
        {
            // 初期化
            string cacheFolder = this.settings.RegisterCacheFolder;
            // A relative cache folder setting is anchored under the per-user local application
            // data path; an absolute setting is used unchanged.
            if (!Path.IsPathRooted(cacheFolder))
            {
                cacheFolder = Path.Combine(Application.LocalUserAppDataPath, cacheFolder);
            }

            this.cacheFolder = cacheFolder;
            this.gId = args.GroupID;
            // The limit from settings replaces the field's default of 16 and is compared against
            // documentList.Count, which also counts the boot whiteboard entry.
            this.maxRegisterCount = this.settings.RegisterDocumentMaxCount;

            // The cache manager is built on the resolved folder and initialized at once; the
            // handlers and GetWhiteboardCache read its TmpFolder and CaptureFolder, and Dispose
            // clears it.
            cacheManager = new CacheManager(this.cacheFolder);
            cacheManager.Initialize();

            // DictionaryにMethodを追加
            this.receiveMethods[WhiteboardMessageType.REQUEST_GET_DOCUMENTLIST] = OnRequestGetDocumentList;
            // Receive drops any message type missing from this table without logging, so a new
            // message type needs an entry here as well as its handler.
            this.receiveMethods[WhiteboardMessageType.REQUEST_GET_SYNCPAGE] = OnRequestGetSyncPage;
            this.receiveMethods[WhiteboardMessageType.REQUEST_REGISTER_DOCUMENT] = OnRequestRegisterDocument;
            this.receiveMethods[WhiteboardMessageType.HANDOUT_PAGEDATA] = OnHandoutPageData;
            this.receiveMethods[WhiteboardMessageType.FINISHED_HANDOUT_PAGEDATA] = OnFinishedHandoutPageData;
            this.receiveMethods[WhiteboardMessageType.REQUEST_CHANGE_PAGE] = OnRequestChangePage;
            this.receiveMethods[WhiteboardMessageType.REQUEST_GET_PAGEDATA] = OnRequestGetPageData;
            this.receiveMethods[WhiteboardMessageType.REQUEST_ADD_PAGE] = OnRequestAddPage;
            this.receiveMethods[WhiteboardMessageType.REQUEST_DRAW_OBJECT] = OnRequestDrawObject;
            this.receiveMethods[WhiteboardMessageType.REQUEST_REMOVE_ALLOBJECT] = OnRequestRemoveAllObject;
            this.receiveMethods[WhiteboardMessageType.REQUEST_REPLACE_ZORDER] = OnRequestReplaceZOrder;
            this.receiveMethods[WhiteboardMessageType.REQUEST_GET_LOCK] = OnRequestGetLock;
            this.receiveMethods[WhiteboardMessageType.REQUEST_RELEASE_LOCK] = OnRequestReleaseLock;
            this.receiveMethods[WhiteboardMessageType.NOTIFY_LOGIN] = OnNotifyLogin;

            // Boot registers the blank whiteboard; the login and logout handlers keep lock notices
            // in step with users joining and leaving.
            base.Boot += new ServerBootEventHandler(WhiteboardManager_Boot);
            base.UserLogin += new ServerUserLoginEventHandler(WhiteboardManager_UserLogin);
            base.UserLogout += new ServerUserLogoutEventHandler(WhiteboardManager_UserLogout);

            // loggingNet設定
            this.logger = new LoggingNet(args.LogFilePath + "WhiteboardManager");
            // The logger uses the same log path prefix as the base class and takes its level, file
            // count and file size limits from the start arguments.
            this.logger.SetoutLevel(args.LogLevel);
            this.logger.SetfileCountMax(args.LogCount);
            this.logger.SetfileSizeMax(args.LogSize);
            this.logger.SetfunctionName("WhiteboardManager");
        }

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~WhiteboardManager()
        {
            // リソースを解放する
            Dispose();
        }

        /// <summary>
        /// リソースを解放する
        /// </summary>
        public override void Dispose()
        {
            // Any exception from clearing the cache is swallowed so that base.Dispose and
            // SuppressFinalize still run.
            try
            {
                // キャッシュフォルダ削除
                this.cacheManager.RemoveAllCache();
            }
            catch
            {
                // 何もしない
            }
            base.Dispose();
            // After an explicit Dispose this stops the finalizer from calling Dispose a second
            // time.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region 受信時のトリガーメソッド
        /// <summary>
        /// コマンドの受信
        /// </summary>
        /// <param name="commandID">コマンドID</param>
        /// <param name="receiveData">受信データ</param>
        protected override void Receive(int commandID, byte[] receiveData)
        {
            // Exceptions from any handler, including deserialization errors and BinaryReader
            // running past the end of a short payload, are logged as warnings here instead of
            // reaching the base server.
            try
            {
                ReceiveHandler receiveHandler = null;
                // The command ID is cast to the enum without a range check; an ID with no table
                // entry leaves receiveHandler null and the message is ignored.
                this.receiveMethods.TryGetValue((WhiteboardMessageType)commandID, out receiveHandler);

                if (receiveHandler != null)
                {
                    // The handler runs synchronously on whichever thread invoked Receive.
                    receiveHandler(receiveData);
                }
            }
            catch (Exception ex)
            {
                this.logger.Warning(ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// グループIDの受信
        /// </summary>
        /// <param name="commandID">コマンドID</param>
        /// <param name="receiveData">受信データ</param>
        protected override void GMReceive(int commandID, byte[] receiveData)
        {
            // 何もしない
        }
        #endregion

        #region クライアントログイン通知
        /// <summary>
        /// クライアントからのログイン通知
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnNotifyLogin(byte[] data)
        {
            // The payload is a single length-prefixed string holding a serialized UserInfo, the
            // same layout used by the document-list, sync-page and get-lock requests.
            UserInfo userInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedData = reader.ReadString();
                userInfo = (UserInfo)SerializableData.Desirialize(serializedData, typeof(UserInfo));
            }

            if (userInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            this.logger.Information("Receive login notification from: " + userInfo.Id);

            // A NOTIFY_LOCK naming the current holder goes to the new client only while someone
            // holds the lock; otherwise no reply is sent.
            if (this.lockUserInfo != null)
            {
                using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
                {
                    tmpMessage.Add(this.lockUserInfo.Serialize());
                    // Replies meant for one client pass its ID in the first array and null in the
                    // second; broadcasts in this class do the reverse with base.ServerID.
                    base.Send(new string[] { userInfo.Id }, null, (int)WhiteboardMessageType.NOTIFY_LOCK, tmpMessage.SendData);
                }
            }
        }
        #endregion

        #region RequestGetDocumentList
        /// <summary>
        /// ドキュメントリスト取得要求メッセージ受信
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestGetDocumentList(byte[] data)
        {
            UserInfo userInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedData = reader.ReadString();
                userInfo = (UserInfo)SerializableData.Desirialize(serializedData, typeof(UserInfo));
            }

            if (userInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            this.logger.Information("Receive request to get documentlist from: " + userInfo.Id);

            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // The whole list is sent, including entries still marked REGISTERING and the boot
                // whiteboard entry.
                tmpMessage.Add(SerializableData.Serialize(documentList));

                base.Send(new string[] { userInfo.Id }, null, (int)WhiteboardMessageType.NOTIFY_DOCUMENTLIST, tmpMessage.SendData);
            }
        }
        #endregion

        #region RequestGetSyncPage
        /// <summary>
        /// 最新ページ取得要求メッセージ受信
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestGetSyncPage(byte[] data)
        {
            UserInfo userInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedData = reader.ReadString();

                userInfo = (UserInfo)SerializableData.Desirialize(serializedData, typeof(UserInfo));
            }

            if (userInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }
            
            this.logger.Information("Receive request to get syncpage from: " + userInfo.Id);

            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // Relies on currentPageInfo having been set by Boot, OnRequestChangePage or
                // OnRequestAddPage; the reply carries whichever page was shared last.
                tmpMessage.Add(currentPageInfo.Serialize());

                base.Send(new string[] { userInfo.Id }, null, (int)WhiteboardMessageType.NOTIFY_SYNCPAGE, tmpMessage.SendData);
            }

        }
        #endregion

        #region RequestRegisterDocument
        /// <summary>
        /// ドキュメント登録要求メッセージ受信
        /// </summary>
        /// <param name="data">登録情報</param>
        private void OnRequestRegisterDocument(byte[] data)
        {
            // The payload is one serialized DocumentInfo; its RegistUserId decides who receives
            // the accept or error reply.
            DocumentInfo registDoc = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedData = reader.ReadString();
                registDoc = (DocumentInfo)SerializableData.Desirialize(serializedData, typeof(DocumentInfo));
            }

            if (registDoc == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            this.logger.Information("Receive request to register document: " + registDoc.DocName);

            // 登録できる数を超過していなければ登録
            if (documentList.Count > this.maxRegisterCount)
            {
                // Because the boot whiteboard is in the list, a limit of 16 lets sixteen uploads
                // through: the sixteenth brings Count to 17, and any later request sees 17 > 16
                // and is refused here.
                this.logger.Information("The count of registered document is over the maximum count.");

                // On refusal nothing is added to the list and only the uploader receives the
                // DOCREGIST_OVERFLOW error.
                ErrorInfo errInfo = new ErrorInfo();
                errInfo.Error = WhiteboardError.DOCREGIST_OVERFLOW;

                using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
                {
                    tmpMessage.Add(errInfo.Serialize());
                    base.Send(new string[] { registDoc.RegistUserId }, null, (int)WhiteboardMessageType.NOTIFY_ERROR, tmpMessage.SendData);
                }

                return;
            }

            // Afterwards registDoc carries this server's group ID, a DocId equal to its position
            // in documentList, and the REGISTERING attribute.
            RegisterDocument(ref registDoc);
            this.logger.Information("Document is registered. DocID: " + registDoc.DocId);

            // All clients learn of the document while it is still REGISTERING, as an array of one;
            // OnFinishedHandoutPageData announces it again as SHARE under the same message type.
            DocumentInfo[] documents = { registDoc };

            using (WhiteboardMessage msg = new WhiteboardMessage())
            {
                msg.Add(SerializableData.Serialize(documents));

                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_ADD_DOCUMENT, msg.SendData);
            }

            // 配布を受け付けるクライアントにメッセージ送信
            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                tmpMessage.Add(registDoc.Serialize());
                
                // Only the uploader receives the accepted DocumentInfo, which now carries the
                // assigned DocId.
                base.Send(new string[] { registDoc.RegistUserId }, null, (int)WhiteboardMessageType.NOTIFY_REGISTER_ACCEPT, tmpMessage.SendData);
            }

            // 配布可能ドキュメントが上限に達したか
            if (documentList.Count > this.maxRegisterCount)
            {
                // 上限に達したことを通知
                this.logger.Information("The count of registered document became maximum.");

                // This repeats the guard's comparison after the add: the registration that takes
                // Count past the limit is still accepted, and then every client is told that no
                // more can be registered, with an empty payload.
                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_DOCREGIST_OVERFLOW, string.Empty);
            }
        }
        #endregion

        #region HandoutPageData
        /// <summary>
        /// ページデータ受信
        /// </summary>
        /// <param name="data">ページデータ</param>
        private void OnHandoutPageData(byte[] data)
        {
            // The payload holds a serialized PageInfo, an Int32 image length followed by that many
            // image bytes, then a serialized DrawInfo; the image and the draw XML each go to a
            // fresh temp file whose paths are cached under the PageInfo.
            PageInfo receivePageInfo = null;
            // GetTempFileName creates a zero-byte file with a unique name in the system temp
            // folder and returns its path, so both files exist before any data is read.
            string imagePath = Path.GetTempFileName();
            string drawPath = Path.GetTempFileName();
            DrawInfo drawInfo = null;

            CacheInfo cacheInfo = new CacheInfo();
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // ページ情報
                string serializedPageInfo = reader.ReadString();
                receivePageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));

                this.logger.Information("Receive pagedata. Page: " + receivePageInfo.ToString());

                // ポスターページ画像
                int imageBytes = reader.ReadInt32();
                // OpenOrCreate opens the empty temp file, and the image bytes are written from its
                // start.
                using (FileStream imageStream = new FileStream(imagePath, FileMode.OpenOrCreate))
                using (BinaryWriter imageWriter = new BinaryWriter(imageStream))
                {
                    // ReadBytes returns fewer bytes than requested if the payload ends early, so a
                    // short image stays truncated, and the ReadString that follows then throws
                    // into Receive's handler.
                    byte[] imageBytesData = reader.ReadBytes(imageBytes);
                    imageWriter.Write(imageBytesData);
                }

                // 共有描画情報
                string serializedDrawInfo = reader.ReadString();
                drawInfo = (DrawInfo)SerializableData.Desirialize(serializedDrawInfo, typeof(DrawInfo));
                // FileMode.Create truncates the temp file, and StreamWriter writes the draw XML in
                // its default UTF-8 encoding.
                using (FileStream drawInfoStream = new FileStream(drawPath, FileMode.Create))
                using (StreamWriter drawInfoWriter = new StreamWriter(drawInfoStream))
                {
                    drawInfoWriter.Write(drawInfo.DrawXml);
                    drawInfoWriter.Flush();
                }

                // The cache entry ties the PageInfo to both files; OnRequestGetPageData and
                // OnRequestAddPage later look pages up by PageInfo through GetCacheInfo.
                cacheInfo.CachePageInfo = receivePageInfo;
                cacheInfo.DocumentImagePath = imagePath;
                cacheInfo.ShareDrawInfoPath = drawPath;
                this.cacheManager.AddPageCache(cacheInfo);
            }
        }
        #endregion

        #region FinishedHandoutPageData
        /// <summary>
        /// ドキュメントデータ配布終了
        /// </summary>
        /// <param name="data">ドキュメント情報</param>
        private void OnFinishedHandoutPageData(byte[] data)
        {
            // The payload is one serialized DocumentInfo whose DocId must match an entry made by
            // OnRequestRegisterDocument.
            DocumentInfo info = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedDocInfo = reader.ReadString();
                info = (DocumentInfo)SerializableData.Desirialize(serializedDocInfo, typeof(DocumentInfo));
            }

            if (info == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            this.logger.Information("All of pagedata is registered. Document: " + info.DocId);

            // SHARE is forced whatever the client sent, and FinishRegistDocument copies only the
            // attribute onto the stored entry, so other fields in this message leave the stored
            // entry unchanged.
            info.Attribute = DocumentAttribute.SHARE;
            // If no stored entry has this DocId nothing changes, but the broadcast below still
            // goes out, carrying the received object rather than the stored one.
            FinishRegistDocument(info);

            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // A list of one is sent here, while OnRequestRegisterDocument sends an array of
                // one under the same message type.
                List<DocumentInfo> list = new List<DocumentInfo>();
                list.Add(info);

                tmpMessage.Add(SerializableData.Serialize(list));

                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_ADD_DOCUMENT, tmpMessage.SendData);
            }
        }
        #endregion

        #region RequestChangePage
        /// <summary>
        /// 共有ページ変更要求メッセージ受信
        /// </summary>
        /// <param name="data">ページ情報受信</param>
        private void OnRequestChangePage(byte[] data)
        {
            // The payload is a single serialized PageInfo.
            PageInfo pageInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedPageInfo = reader.ReadString();

                pageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));
            }

            if (pageInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            this.logger.Information("Shared page is changed. Page: " + pageInfo.ToString());
            // The shared page is replaced without checking that the document or page number exists
            // in documentList.
            currentPageInfo = pageInfo;

            // The request bytes are rebroadcast unchanged, so every client receives exactly the
            // PageInfo the requester sent.
            base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_CHANGE_PAGE, data);
        }
        #endregion

        #region RequestGetPageData
        /// <summary>
        /// ページデータ取得要求
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestGetPageData(byte[] data)
        {
            // The payload is a serialized UserInfo followed by a serialized PageInfo; the reply
            // goes only to that user.
            UserInfo userInfo = null;
            PageInfo pageInfo = null;

            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedUserInfo = reader.ReadString();
                userInfo = (UserInfo)SerializableData.Desirialize(serializedUserInfo, typeof(UserInfo));

                string serializedPageInfo = reader.ReadString();
                pageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));
            }

            if (userInfo == null || pageInfo == null)
            {
                this.logger.Warning("Received data is invalid.");
                return;
            }

            // キャッシュを取得（無いときは新規作成する）
            CacheInfo cacheInfo = this.cacheManager.GetCacheInfo(pageInfo);
            // A page with no cache entry is answered with the blank whiteboard template, so a
            // request for an uncached page of any document yields a blank page rather than an
            // error.
            if (cacheInfo == null)
            {
                // The returned entry has no PageInfo yet; it is set before caching so that the
                // second GetCacheInfo call can find it.
                cacheInfo = GetWhiteboardCache();
                cacheInfo.CachePageInfo = pageInfo;
                this.cacheManager.AddPageCache(cacheInfo);

                // 再度取得
                cacheInfo = this.cacheManager.GetCacheInfo(pageInfo);
            }

            // The image length is taken from the file on disk and sent as an Int32 ahead of the
            // file bytes, the same length-prefixed layout OnHandoutPageData reads.
            FileInfo cacheFile = new FileInfo(cacheInfo.DocumentImagePath);

            // キャプチャ、描画情報を取得
            DrawInfo catchupData = this.catchupManager.GetCatchupData(pageInfo);

            // データ送信
            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // The reply holds the PageInfo, the image length, the image file, the serialized
                // catch-up DrawInfo, and then one capture file per ImageInfo, in list order.
                tmpMessage.Add(pageInfo.Serialize());
                tmpMessage.Add((int)cacheFile.Length);
                tmpMessage.AddFile(cacheInfo.DocumentImagePath);
                tmpMessage.Add(catchupData.Serialize());
                if (catchupData.ImageInfos != null)
                {
                    foreach (ImageInfo info in catchupData.ImageInfos)
                    {
                        // Capture images are read from CaptureFolder by file name, while
                        // OnRequestDrawObject writes them to TmpFolder and hands them to
                        // AddCaptureImage.
                        string captureImagePath = Path.Combine(this.cacheManager.CaptureFolder, info.Filename);
                        tmpMessage.AddFile(captureImagePath);
                    }
                }

                base.Send(new string[] { userInfo.Id }, null, (int)WhiteboardMessageType.RECIEVED_PAGEDATA, tmpMessage.SendData);
            }
        }
        #endregion

        #region RequestAddPage
        /// <summary>
        /// 追加ページデータ取得要求
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestAddPage(byte[] data)
        {
            // The payload is a serialized UserInfo followed by a serialized PageInfo; only the
            // whiteboard document can gain pages, and uploaded documents are refused.
            UserInfo userInfo = null;
            PageInfo pageInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedUserInfo = reader.ReadString();
                userInfo = (UserInfo)SerializableData.Desirialize(serializedUserInfo, typeof(UserInfo));

                string serializedPageInfo = reader.ReadString();
                pageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));
            }

            if (userInfo == null || pageInfo == null)
            {
                this.logger.Warning("Received data is invalid.");
                return;
            }

            this.logger.Information("Receive add page request. Page: " + pageInfo.ToString());

            // 現在の合計のページ数を変更
            DocumentInfo wbInfo = null;
            // The first WHITEBOARD entry is used, which is the one registered at boot.
            foreach (DocumentInfo info in documentList)
            {
                if (DocumentAttribute.WHITEBOARD.Equals(info.Attribute))
                {
                    wbInfo = info;
                    break;
                }
            }

            if (wbInfo == null)
            {
                this.logger.Warning("Whiteboard is not registered.");
                return;
            }

            // DocIds are compared as strings, so the request must name the whiteboard's DocId, "0"
            // when Boot ran on an empty list.
            if (!wbInfo.DocId.Equals(pageInfo.DocId))
            {
                this.logger.Warning("Requested document is not whiteboard.");
                return;
            }

            // 追加に失敗した場合を考慮して、エラー情報を作っておく
            ErrorInfo errInfo = new ErrorInfo();
            errInfo.Error = WhiteboardError.OK;

            // 追加ページ数の上限に達していれば失敗
            if (wbInfo.TotalPageNum == this.settings.AddPageMaxCount)
            {
                // The check uses equality: with AddPageMaxCount 10 and TotalPageNum 10 the request
                // ends here, only the requester gets ADDPAGE_OVERFLOW, and the page count is
                // unchanged.
                this.logger.Warning("No more pages can be added.");
                using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
                {
                    // 失敗したので、代わりにエラー通知
                    errInfo.Error = WhiteboardError.ADDPAGE_OVERFLOW;
                    tmpMessage.Add(errInfo.Serialize());
                    base.Send(new string[] { userInfo.Id }, null, (int)WhiteboardMessageType.NOTIFY_ERROR, tmpMessage.SendData);
                }
                return;
            }

            // The total is raised before the new page is built, so the first addition after boot
            // takes it from 1 to 2 and the new page is number 2.
            wbInfo.TotalPageNum++;

            // 新規に追加するページに対応したキャッシュを作る
            CacheInfo cacheInfo = GetWhiteboardCache();

            // キャッシュの内容を変更（ファイルの位置だけを変更したかったが、PageInfoをもたせないと、二人目以降のユーザに配布できないので、その場しのぎ）
            pageInfo = new PageInfo();
            // The client's PageInfo is replaced, so the new page always takes the whiteboard's
            // GId, DocId and new total, whatever page number the client asked for.
            pageInfo.GId = wbInfo.GId;
            pageInfo.DocId = wbInfo.DocId;
            pageInfo.PageNum = wbInfo.TotalPageNum;
            cacheInfo.CachePageInfo = pageInfo;
            this.cacheManager.AddPageCache(cacheInfo);

            // データ送信
            // 合計ページ数を通知（組数を通知）
            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // All clients receive the whiteboard DocumentInfo with its raised page total.
                tmpMessage.Add(wbInfo.Serialize());
                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_UPDATE_DOCUMENT, tmpMessage.SendData);
            }

            // 追加できるページ数を超えたら、超えたことを通知
            if (wbInfo.TotalPageNum >= this.settings.AddPageMaxCount)
            {
                // With a limit of 10, the addition that takes the total from 9 to 10 succeeds but
                // still carries ADDPAGE_OVERFLOW, marking it as the last page; the next request is
                // refused by the equality check above.
                errInfo.Error = WhiteboardError.ADDPAGE_OVERFLOW;
            }

            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // NOTIFY_ADDPAGE carries the new PageInfo together with the error info, which is
                // either OK or ADDPAGE_OVERFLOW.
                tmpMessage.Add(pageInfo.Serialize());
                tmpMessage.Add(errInfo.Serialize());
                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_ADDPAGE, tmpMessage.SendData);
            }

            // なぜか、追加時はすぐには反映されないので、先にキャッシュを作っておく
            CacheInfo cache = this.cacheManager.GetCacheInfo(pageInfo);
            // Relies on AddPageCache having made the entry findable under the newly built
            // PageInfo.
            FileInfo cacheFile = new FileInfo(cache.DocumentImagePath);

            // キャプチャ、描画情報を取得
            DrawInfo catchupData = this.catchupManager.GetCatchupData(pageInfo);

            // データ送信
            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                // This uses the page-data layout of the RECIEVED_PAGEDATA reply, with no capture
                // files appended, and is broadcast to all clients as HANDOUT_PAGEDATA.
                tmpMessage.Add(pageInfo.Serialize());
                tmpMessage.Add((int)cacheFile.Length);
                tmpMessage.AddFile(cache.DocumentImagePath);
                tmpMessage.Add(catchupData.Serialize());
                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.HANDOUT_PAGEDATA, tmpMessage.SendData);
            }

            // 現在の共有ページをこれにする
            currentPageInfo = pageInfo;

            // The new page becomes the shared page and is announced with a PageInfo-only payload,
            // the same layout OnRequestChangePage rebroadcasts.
            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                tmpMessage.Add(pageInfo.Serialize());
                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_CHANGE_PAGE, tmpMessage.SendData);
            }
        }
        #endregion

        #region RequestDrawObject
        /// <summary>
        /// オブジェクト描画要求
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestDrawObject(byte[] data)
        {
            // The payload holds a serialized PageInfo, a serialized DrawInfo, and then the raw
            // bytes of each image in ImageInfos order, each exactly info.Size bytes long.
            PageInfo pageInfo = null;
            DrawInfo drawInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedPageInfo = reader.ReadString();
                pageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));

                string serializedDrawInfo = reader.ReadString();
                drawInfo = (DrawInfo)SerializableData.Desirialize(serializedDrawInfo, typeof(DrawInfo));

                // 画像ファイルは一時パスに格納
                foreach (ImageInfo info in drawInfo.ImageInfos)
                {
                    // Filename comes from the message; when it is rooted, Path.Combine returns it
                    // unchanged and ignores TmpFolder.
                    string tmpPath = Path.Combine(cacheManager.TmpFolder, info.Filename);
                    // IsPathInFolder resolves the full path, so names that are rooted or climb out
                    // with ".." segments fail the check and the whole message is dropped.
                    if (!IsPathInFolder(cacheManager.TmpFolder, tmpPath))
                    {
                        this.logger.Warning("Recieved data is invalid.");
                        // Returning here keeps the files already written for earlier images in
                        // this message and skips recording and broadcasting.
                        return;
                    }

                    using (FileStream imgStream = new FileStream(tmpPath, FileMode.Create))
                    {
                        // FileMode.Create overwrites any earlier file with the same name; each
                        // written path is then registered with the cache manager as a capture
                        // image of this page, one path per call.
                        byte[] total = reader.ReadBytes((int)info.Size);
                        imgStream.Write(total, 0, (int)info.Size);
                    }

                    // 描画パスは一時パスを示す
                    this.cacheManager.AddCaptureImage(pageInfo, new string[] { tmpPath });
                }
            }

            if (pageInfo == null || drawInfo == null)
            {
                this.logger.Warning("Recieved data is invalid.");
                return;
            }

            this.logger.Debug("Object drawn. Page: " + pageInfo.ToString() + " Object: " + drawInfo.DrawXml);
            // MAGICPEN and LASTDRAW objects are still broadcast but not recorded, so clients that
            // later fetch page data through the catch-up history do not see them.
            if (drawInfo.Type != DrawType.MAGICPEN && drawInfo.Type != DrawType.LASTDRAW)
            {
                this.catchupManager.Add(pageInfo, drawInfo);
            }

            // 他クライアントにも通知
            base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_DRAW_OBJECT, data);
        }
        #endregion

        #region RequestRemoveAllObject
        /// <summary>
        /// 全情報消去要求
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestRemoveAllObject(byte[] data)
        {
            // ユーザ情報、ページ情報
            UserInfo userInfo = null;
            // The payload is a serialized UserInfo followed by a serialized PageInfo.
            PageInfo pageInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedUserInfo = reader.ReadString();
                userInfo = (UserInfo)SerializableData.Desirialize(serializedUserInfo, typeof(UserInfo));

                string serializedPageInfo = reader.ReadString();
                pageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));
            }

            if (userInfo == null || pageInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            // CatchupManager.Remove is given the user as well as the page, and the request bytes
            // are then rebroadcast unchanged.
            this.logger.Information("Receive request to allerase. Page: " + pageInfo.ToString());

            // 削除
            this.catchupManager.Remove(pageInfo, userInfo);

            // 通知
            base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_REMOVE_ALLOBJECT, data);
        }
        #endregion

        #region RequestReplaceZOrder
        /// <summary>
        /// Z軸再配置要求メッセージ受信
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestReplaceZOrder(byte[] data)
        {
            OperationInfo operationInfo = null;
            PageInfo pageInfo = null;

            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Unlike the other two-part requests, this payload puts the PageInfo first, then
                // the OperationInfo.
                string serializedPageInfo = reader.ReadString();
                pageInfo = (PageInfo)SerializableData.Desirialize(serializedPageInfo, typeof(PageInfo));

                string serializedOperationInfo = reader.ReadString();
                operationInfo = (OperationInfo)SerializableData.Desirialize(serializedOperationInfo, typeof(OperationInfo));
            }

            if (operationInfo == null || pageInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            // 再配置
            this.catchupManager.Replace(pageInfo, operationInfo);

            // 通知
            base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_REPLACE_ZORDER, data);
        }
        #endregion

        #region RequestGetLock
        /// <summary>
        /// ロック取得要求
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestGetLock(byte[] data)
        {
            // This runs before decoding, so while the lock is held any request, including a repeat
            // from the holder, is dropped without a reply.
            if (this.lockUserInfo != null)
            {
                this.logger.Information("Ther user which has lock already exists.");
                return;
            }

            UserInfo userInfo = null;
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                string serializedUserInfo = reader.ReadString();
                userInfo = (UserInfo)SerializableData.Desirialize(serializedUserInfo, typeof(UserInfo));
            }

            if (userInfo == null)
            {
                this.logger.Warning("Received data is invalid");
                return;
            }

            this.logger.Information("Receive request to get lock from: " + userInfo.Id);

            // The first valid requester becomes the holder, and all clients are told who holds the
            // lock.
            this.lockUserInfo = userInfo;

            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                tmpMessage.Add(this.lockUserInfo.Serialize());

                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_LOCK, tmpMessage.SendData);
            }
        }
        #endregion

        #region RequestReleaseLock
        /// <summary>
        /// ロック解放要求
        /// </summary>
        /// <param name="data">受信データ</param>
        private void OnRequestReleaseLock(byte[] data)
        {
            // The payload is not decoded, so the release does not depend on who sent it.
            if (this.lockUserInfo != null)
            {
                Unlock();
            }
        }

        /// <summary>
        /// ロック解放
        /// </summary>
        private void Unlock()
        {
            // Callers check that lockUserInfo is not null first; NOTIFY_UNLOCK names the former
            // holder.
            this.logger.Information("Lock is released");
            using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
            {
                tmpMessage.Add(this.lockUserInfo.Serialize());
                base.Send(null, new string[] { base.ServerID }, (int)WhiteboardMessageType.NOTIFY_UNLOCK, tmpMessage.SendData);
            }

            // The field is cleared only after the holder has been serialized into the notice
            // above.
            this.lockUserInfo = null;
        }
        #endregion

        #region RtcApSdkServer各イベントハンドラ
        /// <summary>
        /// サーバ起動イベント
        /// </summary>
        /// <param name="sender">送信元イベント</param>
        /// <param name="e">イベント引数</param>
        void WhiteboardManager_Boot(object sender, EventArgs e)
        {
            // 白紙ドキュメント登録
            DocumentInfo wbInfo = new DocumentInfo();
            // The document name is the enum member's name.
            wbInfo.DocName = DocumentAttribute.WHITEBOARD.ToString();
            wbInfo.Attribute = DocumentAttribute.WHITEBOARD;
            wbInfo.TotalPageNum = 1;            // ホワイトボードの時には、1ページで呼び出される
            wbInfo.GId = gId;
            wbInfo.Type = DocumentType.NONE;

            // Boot runs on an empty list, so the whiteboard gets DocId "0" and stays REGISTERING
            // until FinishRegistDocument below.
            RegisterDocument(ref wbInfo);

            // Web配布されていないので、手動でページを作っておく
            CacheInfo cacheInfo = GetWhiteboardCache();

            PageInfo pageInfo = new PageInfo();
            // documentList[0] is the entry just registered, so the page takes its group ID and
            // DocId.
            pageInfo.GId = documentList[0].GId;
            pageInfo.DocId = documentList[0].DocId;
            pageInfo.PageNum = 1;
            cacheInfo.CachePageInfo = pageInfo;
            // Page 1 of the whiteboard is cached with the blank template files.
            this.cacheManager.AddPageCache(cacheInfo);

            // 手動でドキュメント配布
            wbInfo.Attribute = DocumentAttribute.WHITEBOARD;
            // This restores the WHITEBOARD attribute that RegisterDocument replaced with
            // REGISTERING; without it, OnRequestAddPage would find no whiteboard entry.
            FinishRegistDocument(wbInfo);

            // 白紙の共有ページを作る
            this.currentPageInfo = pageInfo;
        }

        /// <summary>
        /// サーバにユーザがログインしたときにトリガするイベント
        /// </summary>
        /// <param name="sender">送信元イベント</param>
        /// <param name="e">イベント引数</param>
        void WhiteboardManager_UserLogin(object sender, ServerUserInfoEventArgs e)
        {
            this.logger.Information("User login: " + e.UserID);

            // ロック状態であることを通知
            try
            {
                // This sends the same notice as OnNotifyLogin; any failure is only logged.
                if (this.lockUserInfo != null)
                {
                    using (WhiteboardMessage tmpMessage = new WhiteboardMessage())
                    {
                        tmpMessage.Add(this.lockUserInfo.Serialize());
                        base.Send(new string[] { e.UserID }, null, (int)WhiteboardMessageType.NOTIFY_LOCK, tmpMessage.SendData);
                    }
                }
            }
            catch
            {
                this.logger.Warning("Failed to lock object.");
            }
        }

        /// <summary>
        /// サーバにユーザがログアウトしたときにトリガするイベント
        /// </summary>
        /// <param name="sender">送信元イベント</param>
        /// <param name="e">イベント引数</param>
        void WhiteboardManager_UserLogout(object sender, ServerUserInfoEventArgs e)
        {
            this.logger.Information("User logout: " + e.UserID);

            // ロック状態かつ、ロック所持者がログアウト→ロック解除
            try
            {
                // The logout ID is compared to the holder's Id with case-sensitive string
                // equality, and a match releases the lock for all clients.
                if (this.lockUserInfo != null && e.UserID.Equals(this.lockUserInfo.Id))
                {
                    Unlock();
                }
            }
            catch
            {
                this.logger.Warning("Failed to lock object.");
            }
        }
        #endregion

        #region その他のメソッド
        /// <summary>
        /// ホワイトボードのキャッシュを取得する
        /// </summary>
        /// <returns>キャッシュ情報</returns>
        private CacheInfo GetWhiteboardCache()
        {
            // The template files page.swf and share.xml are read from the whiteboard folder beside
            // the executable.
            string baseImageFolder = Path.Combine(Application.StartupPath, WHITEBOARD_DATA_FOLDER);

            string whiteboardImage = Path.Combine(baseImageFolder, "page.swf");
            string whiteboardDrawInfo = Path.Combine(baseImageFolder, "share.xml");

            string tmpPagePath = Path.Combine(cacheManager.TmpFolder, WHITEBOARD_TMP_PAGE_FILE);
            string tmpDrawPath = Path.Combine(cacheManager.TmpFolder, WHITEBOARD_TMP_DRAW_FILE);

            // Every call copies the templates over the same two fixed names in TmpFolder, so each
            // returned CacheInfo points at those two paths.
            File.Copy(whiteboardImage, tmpPagePath, true);
            File.Copy(whiteboardDrawInfo, tmpDrawPath, true);

            // CachePageInfo is left unset, so callers must assign it before AddPageCache.
            CacheInfo cacheInfo = new CacheInfo();
            cacheInfo.DocumentImagePath = tmpPagePath;
            cacheInfo.ShareDrawInfoPath = tmpDrawPath;

            return cacheInfo;
        }

        /// <summary>
        /// パスが指定フォルダ配下にあるかを判定する
        /// </summary>
        /// <param name="folder">基準フォルダ</param>
        /// <param name="path">判定するパス</param>
        /// <returns>フォルダ配下であればtrue</returns>
        private static bool IsPathInFolder(string folder, string path)
        {
            // Both sides are resolved to full paths, which collapses ".." segments before the
            // prefix test.
            string baseFull = Path.GetFullPath(folder);
            // The trailing separator keeps a sibling folder from passing: for base C:\cache\tmp,
            // the path C:\cache\tmp2\a.png does not start with C:\cache\tmp\ and is rejected.
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }

            // The prefix is matched without regard to case.
            return Path.GetFullPath(path).StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// ドキュメント情報を仮登録
        /// </summary>
        /// <param name="docInfo">ドキュメント情報</param>
        private void RegisterDocument(ref DocumentInfo docInfo)
        {
            // The group ID always comes from this server, whatever the client sent.
            docInfo.GId = this.gId;
            // The DocId is the list count before the add: the boot whiteboard gets "0" and the
            // first upload "1"; no method here removes entries, so IDs follow list positions.
            docInfo.DocId = documentList.Count.ToString();

            docInfo.Attribute = DocumentAttribute.REGISTERING;

            // リストに追加（配布済みと判断されるので、この後通知する）
            this.documentList.Add(docInfo);
        }

        /// <summary>
        /// ドキュメント配布完了
        /// </summary>
        /// <param name="docInfo">ドキュメント情報</param>
        private void FinishRegistDocument(DocumentInfo docInfo)
        {
            // A linear search copies only the attribute onto the first entry with the same DocId;
            // if no entry matches, the call does nothing.
            foreach (DocumentInfo info in this.documentList)
            {
                if (info.DocId.Equals(docInfo.DocId))
                {
                    info.Attribute = docInfo.Attribute;
                    break;
                }
            }
        }
        #endregion
    }
}
