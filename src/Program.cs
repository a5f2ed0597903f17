/*
 * Parses the start arguments and shows an error dialog and exits if they are invalid; otherwise it
 * runs the whiteboard manager form on the message loop.
 */
using System;
using System.Windows.Forms;

namespace CALTETIX.Softphone.DataMeeting.Whiteboard
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Common.StartArgument startArgument = new Common.StartArgument();
            // GetStartArgument returns false for malformed arguments, and then nothing else is
            // started.
            if (!startArgument.GetStartArgument())
            {
                MessageBox.Show("引数の記述が正しくありません。", "WhiteboardManagerError");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            WhiteboardManagerForm form = new WhiteboardManagerForm(startArgument);
            Application.Run(form);
        }
    }
}
