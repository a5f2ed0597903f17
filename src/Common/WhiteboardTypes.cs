namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// メッセージ種別（コマンドID）
    /// </summary>
    public enum WhiteboardMessageType
    {
        /// <summary>ドキュメントリスト取得要求</summary>
        REQUEST_GET_DOCUMENTLIST = 1,
        /// <summary>最新ページ取得要求</summary>
        REQUEST_GET_SYNCPAGE = 2,
        /// <summary>ドキュメント登録要求</summary>
        REQUEST_REGISTER_DOCUMENT = 3,
        /// <summary>ページデータ配布</summary>
        HANDOUT_PAGEDATA = 4,
        /// <summary>ページデータ配布終了</summary>
        FINISHED_HANDOUT_PAGEDATA = 5,
        /// <summary>共有ページ変更要求</summary>
        REQUEST_CHANGE_PAGE = 6,
        /// <summary>ページデータ取得要求</summary>
        REQUEST_GET_PAGEDATA = 7,
        /// <summary>ページ追加要求</summary>
        REQUEST_ADD_PAGE = 8,
        /// <summary>オブジェクト描画要求</summary>
        REQUEST_DRAW_OBJECT = 9,
        /// <summary>全オブジェクト消去要求</summary>
        REQUEST_REMOVE_ALLOBJECT = 10,
        /// <summary>Z軸再配置要求</summary>
        REQUEST_REPLACE_ZORDER = 11,
        /// <summary>ロック取得要求</summary>
        REQUEST_GET_LOCK = 12,
        /// <summary>ロック解放要求</summary>
        REQUEST_RELEASE_LOCK = 13,
        /// <summary>ログイン通知</summary>
        NOTIFY_LOGIN = 14,
        /// <summary>ドキュメントリスト通知</summary>
        NOTIFY_DOCUMENTLIST = 101,
        /// <summary>最新ページ通知</summary>
        NOTIFY_SYNCPAGE = 102,
        /// <summary>ドキュメント追加通知</summary>
        NOTIFY_ADD_DOCUMENT = 103,
        /// <summary>登録受付通知</summary>
        NOTIFY_REGISTER_ACCEPT = 104,
        /// <summary>登録上限到達通知</summary>
        NOTIFY_DOCREGIST_OVERFLOW = 105,
        /// <summary>エラー通知</summary>
        NOTIFY_ERROR = 106,
        /// <summary>共有ページ変更通知</summary>
        NOTIFY_CHANGE_PAGE = 107,
        /// <summary>ページデータ</summary>
        RECIEVED_PAGEDATA = 108,
        /// <summary>ドキュメント更新通知</summary>
        NOTIFY_UPDATE_DOCUMENT = 109,
        /// <summary>ページ追加通知</summary>
        NOTIFY_ADDPAGE = 110,
        /// <summary>オブジェクト描画通知</summary>
        NOTIFY_DRAW_OBJECT = 111,
        /// <summary>全オブジェクト消去通知</summary>
        NOTIFY_REMOVE_ALLOBJECT = 112,
        /// <summary>Z軸再配置通知</summary>
        NOTIFY_REPLACE_ZORDER = 113,
        /// <summary>ロック通知</summary>
        NOTIFY_LOCK = 114,
        /// <summary>ロック解除通知</summary>
        NOTIFY_UNLOCK = 115,
    }

    /// <summary>
    /// エラー種別
    /// </summary>
    public enum WhiteboardError
    {
        /// <summary>正常</summary>
        OK,
        /// <summary>ドキュメント登録数超過</summary>
        DOCREGIST_OVERFLOW,
        /// <summary>追加ページ数超過</summary>
        ADDPAGE_OVERFLOW,
    }

    /// <summary>
    /// ドキュメント属性
    /// </summary>
    public enum DocumentAttribute
    {
        /// <summary>ホワイトボード</summary>
        WHITEBOARD,
        /// <summary>登録中</summary>
        REGISTERING,
        /// <summary>共有済み</summary>
        SHARE,
    }

    /// <summary>
    /// ドキュメント種別
    /// </summary>
    public enum DocumentType
    {
        /// <summary>なし</summary>
        NONE,
    }

    /// <summary>
    /// 描画種別
    /// </summary>
    public enum DrawType
    {
        /// <summary>通常の描画（キャッチアップに残す）</summary>
        NORMAL,
        /// <summary>マジックペン（残さない）</summary>
        MAGICPEN,
        /// <summary>最終描画（残さない）</summary>
        LASTDRAW,
    }

    /// <summary>
    /// Z軸の移動種別
    /// </summary>
    public enum OperationType
    {
        /// <summary>最前面へ</summary>
        FRONT,
        /// <summary>最背面へ</summary>
        BACK,
    }
}
