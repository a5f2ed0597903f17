/*
 * Exposes three read-only application-scoped settings through ApplicationSettingsBase. A value
 * missing from the config file falls back to its DefaultSettingValue string, which is converted to
 * the property's type. Each getter reads the indexer by a key that must match the property name.
 */
using System.Configuration;

namespace CALTETIX.Softphone.DataMeeting.Whiteboard
{
    /// <summary>
    /// WhiteboardManager設定値（App.config の applicationSettings）
    /// </summary>
    public sealed class WhiteboardManagerSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// ドキュメントキャッシュフォルダ（相対パスはユーザのアプリケーションデータ配下）
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("WhiteboardCache")]
        public string RegisterCacheFolder
        {
            get { return (string)this["RegisterCacheFolder"]; }
        }

        /// <summary>
        /// 登録可能ドキュメント数
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("16")]
        public int RegisterDocumentMaxCount
        {
            // The default string "16" is converted to an int, so the cast succeeds without a
            // config entry.
            get { return (int)this["RegisterDocumentMaxCount"]; }
        }

        /// <summary>
        /// 追加可能ページ数
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("10")]
        public int AddPageMaxCount
        {
            get { return (int)this["AddPageMaxCount"]; }
        }
    }
}
