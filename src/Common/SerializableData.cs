using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// シリアライズ可能データの基底クラス（XML でやり取りする）
    /// </summary>
    public class SerializableData
    {
        /// <summary>
        /// 自身をシリアライズする
        /// </summary>
        /// <returns>XML 文字列</returns>
        public string Serialize()
        {
            return Serialize(this);
        }

        /// <summary>
        /// オブジェクトをシリアライズする
        /// </summary>
        /// <param name="data">データ（リスト・配列も可）</param>
        /// <returns>XML 文字列</returns>
        public static string Serialize(object data)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(data.GetType()).Serialize(writer, data);
                return writer.ToString();
            }
        }

        /// <summary>
        /// デシリアライズする
        /// </summary>
        /// <param name="data">XML 文字列</param>
        /// <param name="type">型</param>
        /// <returns>データ。その型の XML でなければ null</returns>
        public static object Desirialize(string data, Type type)
        {
            try
            {
                using (StringReader reader = new StringReader(data))
                {
                    return new XmlSerializer(type).Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// ユーザ情報
    /// </summary>
    public class UserInfo : SerializableData
    {
        /// <summary>
        /// ユーザID
        /// </summary>
        public string Id { get; set; }
    }

    /// <summary>
    /// ページ情報
    /// </summary>
    public class PageInfo : SerializableData
    {
        /// <summary>
        /// グループID
        /// </summary>
        public string GId { get; set; }

        /// <summary>
        /// ドキュメントID
        /// </summary>
        public string DocId { get; set; }

        /// <summary>
        /// ページ番号
        /// </summary>
        public int PageNum { get; set; }

        /// <summary>
        /// ログ用の文字列
        /// </summary>
        public override string ToString()
        {
            return string.Format("GId={0} DocId={1} PageNum={2}", this.GId, this.DocId, this.PageNum);
        }
    }

    /// <summary>
    /// ドキュメント情報
    /// </summary>
    public class DocumentInfo : SerializableData
    {
        /// <summary>
        /// ドキュメントID
        /// </summary>
        public string DocId { get; set; }

        /// <summary>
        /// ドキュメント名
        /// </summary>
        public string DocName { get; set; }

        /// <summary>
        /// グループID
        /// </summary>
        public string GId { get; set; }

        /// <summary>
        /// 登録ユーザID
        /// </summary>
        public string RegistUserId { get; set; }

        /// <summary>
        /// 合計ページ数
        /// </summary>
        public int TotalPageNum { get; set; }

        /// <summary>
        /// 属性
        /// </summary>
        public DocumentAttribute Attribute { get; set; }

        /// <summary>
        /// 種別
        /// </summary>
        public DocumentType Type { get; set; }
    }

    /// <summary>
    /// エラー情報
    /// </summary>
    public class ErrorInfo : SerializableData
    {
        /// <summary>
        /// エラー
        /// </summary>
        public WhiteboardError Error { get; set; }
    }

    /// <summary>
    /// 描画情報
    /// </summary>
    public class DrawInfo : SerializableData
    {
        /// <summary>
        /// 描画XML
        /// </summary>
        public string DrawXml { get; set; }

        /// <summary>
        /// 描画種別
        /// </summary>
        public DrawType Type { get; set; }

        /// <summary>
        /// 画像情報リスト
        /// </summary>
        public List<ImageInfo> ImageInfos { get; set; } = new List<ImageInfo>();
    }

    /// <summary>
    /// 画像情報
    /// </summary>
    public class ImageInfo : SerializableData
    {
        /// <summary>
        /// ファイル名
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// サイズ
        /// </summary>
        public long Size { get; set; }
    }

    /// <summary>
    /// 操作情報（Z軸の再配置）
    /// </summary>
    public class OperationInfo : SerializableData
    {
        /// <summary>
        /// 対象の描画XML
        /// </summary>
        public string DrawXml { get; set; }

        /// <summary>
        /// 移動の種別
        /// </summary>
        public OperationType Type { get; set; }
    }
}
