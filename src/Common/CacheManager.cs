/*
 * Stores page images and shared-draw files in a cache folder, with one entry per group, document
 * and page. The constructor only works out the folder paths. Initialize must run before any files
 * are added: it deletes whatever the folder holds and creates the temporary and capture
 * subfolders. AddPageCache moves a page's two files from wherever they are into the cache root,
 * under names built from the key, and records them in an in-memory table that GetCacheInfo reads.
 * A page added again replaces both its files and its entry.
 */
using System.Collections.Generic;
using System.IO;

namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// キャッシュ情報
    /// </summary>
    public class CacheInfo
    {
        /// <summary>
        /// ページ情報
        /// </summary>
        public PageInfo CachePageInfo { get; set; }

        /// <summary>
        /// ページ画像のパス
        /// </summary>
        public string DocumentImagePath { get; set; }

        /// <summary>
        /// 共有描画情報のパス
        /// </summary>
        public string ShareDrawInfoPath { get; set; }
    }

    /// <summary>
    /// キャッシュ管理クラス
    /// </summary>
    public class CacheManager
    {
        #region 変数

        /// <summary>
        /// キー形式
        /// </summary>
        private const string KEY_FORMAT = "g{0}d{1}p{2}";

        /// <summary>
        /// キャッシュフォルダ
        /// </summary>
        private string cacheFolder;

        /// <summary>
        /// ページごとのキャッシュ情報
        /// </summary>
        private Dictionary<string, CacheInfo> cacheInfoTable = new Dictionary<string, CacheInfo>();
        #endregion

        #region プロパティ・コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="cacheFolder">キャッシュフォルダ</param>
        public CacheManager(string cacheFolder)
        {
            // Nothing is created on disk here; the two subfolder paths are only computed, and
            // Initialize creates them.
            this.cacheFolder = cacheFolder;
            this.TmpFolder = Path.Combine(cacheFolder, "TmpFolder");
            this.CaptureFolder = Path.Combine(cacheFolder, "CaptureFolder");
        }

        /// <summary>
        /// 一時フォルダ
        /// </summary>
        public string TmpFolder { get; private set; }

        /// <summary>
        /// キャプチャ画像フォルダ
        /// </summary>
        public string CaptureFolder { get; private set; }
        #endregion

        #region メソッド

        /// <summary>
        /// 前回の残りを消し、フォルダを作る
        /// </summary>
        public void Initialize()
        {
            // Deleting recursively clears files left by an earlier session, including both
            // subfolders, so they must be created again below.
            if (Directory.Exists(this.cacheFolder))
            {
                Directory.Delete(this.cacheFolder, true);
            }

            // CreateDirectory also creates any missing parent, so this recreates cacheFolder
            // itself.
            Directory.CreateDirectory(this.TmpFolder);
            Directory.CreateDirectory(this.CaptureFolder);
        }

        /// <summary>
        /// ページの画像と描画情報をキャッシュに移す（同じページは置き換える）
        /// </summary>
        /// <param name="cacheInfo">一時パスを持つキャッシュ情報</param>
        public void AddPageCache(CacheInfo cacheInfo)
        {
            PageInfo pageInfo = cacheInfo.CachePageInfo;
            // The key is built only from these three values, so two PageInfo objects with equal
            // values share one entry. For example, GId "5", DocId "12" and PageNum 3 give
            // "g5d12p3", and the files become "g5d12p3_page" and "g5d12p3_draw".
            string key = string.Format(KEY_FORMAT, pageInfo.GId, pageInfo.DocId, pageInfo.PageNum);
            CacheInfo cache = new CacheInfo();
            cache.CachePageInfo = pageInfo;
            // MoveFile deletes the source files, so the temporary paths in the argument are used
            // up; the returned CacheInfo holds the new paths.
            cache.DocumentImagePath = MoveFile(cacheInfo.DocumentImagePath, Path.Combine(this.cacheFolder, key + "_page"));
            cache.ShareDrawInfoPath = MoveFile(cacheInfo.ShareDrawInfoPath, Path.Combine(this.cacheFolder, key + "_draw"));
            // The indexer overwrites an existing key, where Add would throw, so caching the same
            // page again simply replaces its entry.
            this.cacheInfoTable[key] = cache;
        }

        /// <summary>
        /// ページのキャッシュ情報を取得する
        /// </summary>
        /// <param name="pageInfo">ページ情報</param>
        /// <returns>キャッシュ情報。無ければ null</returns>
        public CacheInfo GetCacheInfo(PageInfo pageInfo)
        {
            CacheInfo cache = null;
            // On a miss TryGetValue leaves cache null. On a hit the stored instance itself is
            // returned, so a caller that changes it changes the table.
            this.cacheInfoTable.TryGetValue(string.Format(KEY_FORMAT, pageInfo.GId, pageInfo.DocId, pageInfo.PageNum), out cache);
            return cache;
        }

        /// <summary>
        /// 画像をキャプチャ画像フォルダへ同じファイル名で移す
        /// </summary>
        /// <param name="pageInfo">ページ情報</param>
        /// <param name="paths">画像のパス</param>
        public void AddCaptureImage(PageInfo pageInfo, string[] paths)
        {
            foreach (string path in paths)
            {
                // Only the file name is kept, so two paths with the same name from different
                // folders end up as one file, and the later one wins.
                MoveFile(path, Path.Combine(this.CaptureFolder, Path.GetFileName(path)));
            }
        }

        /// <summary>
        /// キャッシュフォルダを削除する
        /// </summary>
        public void RemoveAllCache()
        {
            // Directory.Delete throws DirectoryNotFoundException if the folder is already gone,
            // for example when this is called twice or before Initialize.
            Directory.Delete(this.cacheFolder, true);
        }

        /// <summary>
        /// ファイルを移す（移動先は上書きする）
        /// </summary>
        /// <returns>移動先</returns>
        private static string MoveFile(string from, string to)
        {
            // File.Move would throw if the destination exists. Copying with overwrite and then
            // deleting lets a page be cached again under the same name.
            File.Copy(from, to, true);
            File.Delete(from);
            return to;
        }
        #endregion
    }
}
