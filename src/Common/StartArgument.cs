/*
 * Fills its properties from command-line arguments of the form Name=Value, where the name must
 * match a public property exactly and only string and int types are handled. The first argument
 * that has no name, names an unknown property, has an empty value or holds an int that does not
 * parse makes GetStartArgument return false at once. Properties set before that point keep their
 * new values. Success also needs all four names in REQUIRED_ARGUMENTS; the other properties keep
 * their initializer defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// 起動引数（"名前=値" の形で、名前はプロパティ名）
    /// </summary>
    public class StartArgument
    {
        #region 変数

        /// <summary>
        /// 必須の引数
        /// </summary>
        private static readonly string[] REQUIRED_ARGUMENTS = { "GmIPAddoress", "GmPort", "SlapID", "GroupID" };
        #endregion

        #region プロパティ

        /// <summary>
        /// GM のIPアドレス
        /// </summary>
        public string GmIPAddoress { get; set; }

        /// <summary>
        /// GM のポート
        /// </summary>
        public int GmPort { get; set; }

        /// <summary>
        /// SlapID
        /// </summary>
        public string SlapID { get; set; }

        /// <summary>
        /// グループID
        /// </summary>
        public string GroupID { get; set; }

        /// <summary>
        /// ログ出力フォルダ（ファイル名の前に付ける）
        /// </summary>
        public string LogFilePath { get; set; } = string.Empty;

        /// <summary>
        /// ログ出力レベル
        /// </summary>
        public int LogLevel { get; set; } = 2;

        /// <summary>
        /// ログファイル数
        /// </summary>
        public int LogCount { get; set; } = 5;

        /// <summary>
        /// ログファイルサイズ
        /// </summary>
        public int LogSize { get; set; } = 1048576;

        /// <summary>
        /// ローカルアドレス
        /// </summary>
        public string LocalAddress { get; set; } = string.Empty;

        /// <summary>
        /// ローカルポート下限
        /// </summary>
        public int LocalPortMin { get; set; }

        /// <summary>
        /// ローカルポート上限
        /// </summary>
        public int LocalPortMax { get; set; }
        #endregion

        #region メソッド

        /// <summary>
        /// プロセスのコマンドラインから起動引数を読む
        /// </summary>
        /// <returns>必須の引数がそろい、すべて正しければ true</returns>
        public bool GetStartArgument()
        {
            List<string> names = new List<string>();
            // Skip(1) drops the first entry of GetCommandLineArgs, which is the program path
            // rather than an argument.
            foreach (string argument in Environment.GetCommandLineArgs().Skip(1))
            {
                int index = argument.IndexOf('=');
                // index > 0 rejects both "=x" and arguments with no '='. GetProperty matches
                // case-sensitively, so "gmport=5060" is rejected while "GmPort=5060" sets GmPort.
                PropertyInfo property = index > 0 ? this.GetType().GetProperty(argument.Substring(0, index)) : null;
                string value = property != null ? argument.Substring(index + 1) : string.Empty;
                int number = 0;
                // When property is null, value is empty and the check returns before property is
                // used. "GmPort=" and "GmPort=abc" both fail.
                if (value.Length == 0 || (property.PropertyType == typeof(int) && !int.TryParse(value, out number)))
                {
                    return false;
                }

                // Everything after the first '=' is kept, so "SlapID=a=b" stores "a=b". A repeated
                // name overwrites the earlier value.
                property.SetValue(this, property.PropertyType == typeof(int) ? (object)number : value);
                names.Add(property.Name);
            }

            // Only names seen in this run count, so a required property set by other code still
            // fails the check.
            return REQUIRED_ARGUMENTS.All(names.Contains);
        }
        #endregion
    }
}
