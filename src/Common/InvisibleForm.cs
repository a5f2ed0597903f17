using System.Windows.Forms;

namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// ウィンドウを表示しないフォーム（ハンドルは持つので Invoke と Close が使える）
    /// </summary>
    public class InvisibleForm : Form
    {
        /// <summary>
        /// 最初の呼び出しでハンドルを作り、常に非表示のままにする
        /// </summary>
        /// <param name="value">表示するか</param>
        protected override void SetVisibleCore(bool value)
        {
            if (!this.IsHandleCreated)
            {
                this.CreateHandle();
            }

            base.SetVisibleCore(false);
        }
    }
}
