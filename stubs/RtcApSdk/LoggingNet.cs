// 外部 SDK のログ部品 (CALTETIX.Rtc.RtcLoggingNet) の代替実装。
// 本物は入手できないため、プログラムが呼ぶメンバだけを持ち、実際にファイルへ書き出す。
using System;
using System.IO;

namespace CALTETIX.Rtc.RtcLoggingNet
{
    /// <summary>
    /// ログ出力クラス（path + ".log" に追記し、サイズ超過で .1, .2 … に回す）
    /// </summary>
    public class LoggingNet
    {
        #region 変数

        /// <summary>
        /// ログファイルパス
        /// </summary>
        private string path;

        /// <summary>
        /// 出力レベル（1:警告 2:情報 3:デバッグ）
        /// </summary>
        private int outLevel = 2;

        /// <summary>
        /// ファイル数上限
        /// </summary>
        private int fileCountMax = 1;

        /// <summary>
        /// ファイルサイズ上限（0 は無制限）
        /// </summary>
        private int fileSizeMax;

        /// <summary>
        /// 機能名
        /// </summary>
        private string functionName = string.Empty;
        #endregion

        #region メソッド

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="path">拡張子を除いたログファイルパス</param>
        public LoggingNet(string path)
        {
            this.path = path + ".log";
        }

        /// <summary>
        /// 出力レベル設定
        /// </summary>
        public void SetoutLevel(int level)
        {
            this.outLevel = level;
        }

        /// <summary>
        /// ファイル数上限設定
        /// </summary>
        public void SetfileCountMax(int count)
        {
            this.fileCountMax = count;
        }

        /// <summary>
        /// ファイルサイズ上限設定
        /// </summary>
        public void SetfileSizeMax(int size)
        {
            this.fileSizeMax = size;
        }

        /// <summary>
        /// 機能名設定
        /// </summary>
        public void SetfunctionName(string name)
        {
            this.functionName = name;
        }

        /// <summary>
        /// 警告ログ
        /// </summary>
        public void Warning(string message)
        {
            this.Write(1, "WARNING", message);
        }

        /// <summary>
        /// 情報ログ
        /// </summary>
        public void Information(string message)
        {
            this.Write(2, "INFO", message);
        }

        /// <summary>
        /// デバッグログ
        /// </summary>
        public void Debug(string message)
        {
            this.Write(3, "DEBUG", message);
        }

        /// <summary>
        /// レベルが出力レベル以内なら 1 行追記する
        /// </summary>
        private void Write(int level, string levelName, string message)
        {
            if (level > this.outLevel)
            {
                return;
            }

            lock (typeof(LoggingNet))
            {
                FileInfo file = new FileInfo(this.path);
                if (this.fileSizeMax > 0 && file.Exists && file.Length > this.fileSizeMax)
                {
                    // 古いものから順に番号をずらし、上限数を超えるファイルは消える
                    for (int i = this.fileCountMax - 1; i > 0; i--)
                    {
                        string from = i == 1 ? this.path : this.path + "." + (i - 1);
                        File.Delete(this.path + "." + i);
                        if (File.Exists(from))
                        {
                            File.Move(from, this.path + "." + i);
                        }
                    }

                    File.Delete(this.path);
                }

                File.AppendAllText(this.path, string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} [{1}] {2}: {3}\n", DateTime.Now, levelName, this.functionName, message));
            }
        }
        #endregion
    }
}
