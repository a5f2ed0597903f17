/*
 * Builds an outgoing payload by appending values to a BinaryWriter over a MemoryStream, in the
 * layout BinaryReader reads back in the same order. SendData returns everything written so far and
 * can be read before Dispose.
 */
using System;
using System.IO;

namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// 送信メッセージ（BinaryReader で読み戻せる形で組み立てる）
    /// </summary>
    public class WhiteboardMessage : IDisposable
    {
        /// <summary>
        /// 書き込み先
        /// </summary>
        private BinaryWriter writer = new BinaryWriter(new MemoryStream());

        /// <summary>
        /// 文字列を追加する
        /// </summary>
        public void Add(string value)
        {
            // Writes a 7-bit encoded length prefix followed by the UTF-8 bytes.
            this.writer.Write(value);
        }

        /// <summary>
        /// 数値を追加する
        /// </summary>
        public void Add(int value)
        {
            // Writes four bytes, little-endian.
            this.writer.Write(value);
        }

        /// <summary>
        /// ファイルの内容を追加する
        /// </summary>
        public void AddFile(string path)
        {
            // The raw bytes are written with no length prefix, so the reader must know their size
            // from elsewhere.
            this.writer.Write(File.ReadAllBytes(path));
        }

        /// <summary>
        /// 送信データ
        /// </summary>
        public byte[] SendData
        {
            get
            {
                // Flush pushes any buffered bytes into the stream before ToArray copies all of its
                // content.
                this.writer.Flush();
                return ((MemoryStream)this.writer.BaseStream).ToArray();
            }
        }

        /// <summary>
        /// リソースを解放する
        /// </summary>
        public void Dispose()
        {
            this.writer.Close();
        }
    }
}
