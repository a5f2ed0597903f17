using System;
using System.Collections.Generic;
using CALTETIX.Softphone.DataMeeting.Common;


namespace CALTETIX.Softphone.DataMeeting.Whiteboard
{

	/// <summary>
	/// キャッチアップ管理クラス
	/// </summary>
	public class CatchupManager
	{
		/// <summary>
		/// キー形式
		/// </summary>
		private const string KEY_FORMAT = "g{0}d{1}p{2}";


		/// <summary>
		/// キャッチアップ情報リスト
		/// </summary>
		private Dictionary<String, CatchupInfo> catchupInfoTable= new Dictionary<string, CatchupInfo>();
	
		/// <summary>
		/// コンストラクタ。
		/// </summary>
		public CatchupManager()
		{
		}
	
		/// <summary>
		/// キャッチアップ情報追加
		/// </summary>
		/// <param name="pageInfo">ページ情報</param>
		/// <param name="drawInfo">描画情報</param>
		public void Add(PageInfo pageInfo ,DrawInfo drawInfo)
		{
			/// キー作成
			String key = String.Format(KEY_FORMAT, pageInfo.GId, pageInfo.DocId, pageInfo.PageNum );
			/// キャッチアップ情報検索。
			CatchupInfo catchupInfo = null;
			// A missing key leaves catchupInfo null, so the first Add for a page creates its entry
			// from the full drawing data and later Adds merge into it.
			catchupInfoTable.TryGetValue(key , out catchupInfo);
			if( catchupInfo != null ){
				/// アップデート
				catchupInfo.XmlControl.UpdateDrawElementXml( drawInfo.DrawXml );
			}
			else{
				/// 新規追加
				catchupInfo = new CatchupInfo();
				catchupInfo.XmlControl.LoadXml( drawInfo.DrawXml );
				catchupInfoTable[ key ] = catchupInfo;
			}
			
			// Images only accumulate here, and only RemoveAll drops them, so a page's image list
			// grows with every Add that carries images.
			if( drawInfo.ImageInfos.Count > 0){
				catchupInfo.ImageList.AddRange(drawInfo.ImageInfos);
			}
		}

		
		/// <summary>
		/// キャッチアップ情報リプレース
		/// </summary>
		/// <param name="pageInfo">ページ情報</param>
		/// <param name="operationInfo">操作情報</param>
		public void Replace( PageInfo pageInfo ,OperationInfo operationInfo)
		{
			
			/// キー作成
			String key = String.Format(KEY_FORMAT, pageInfo.GId, pageInfo.DocId, pageInfo.PageNum );
			CatchupInfo catchupInfo = null;
			catchupInfoTable.TryGetValue(key , out catchupInfo);
			// Moves for a page that was never added are dropped, not stored for later.
			if( catchupInfo == null){
				return;
			}
			catchupInfo.XmlControl.MoveDrawElement(operationInfo.DrawXml , operationInfo.Type );
		}
		
		/// <summary>
		/// キャッチアップ情報削除
		/// </summary>
		/// <param name="pageInfo">ページ情報</param>
		public void Remove( PageInfo pageInfo , UserInfo userInfo)
		{
			/// キー作成
			String key = String.Format(KEY_FORMAT, pageInfo.GId, pageInfo.DocId, pageInfo.PageNum );
			/// キャッチアップ情報検索。
			CatchupInfo catchupInfo = null;
			catchupInfoTable.TryGetValue(key , out catchupInfo);	
			if( catchupInfo != null ){
				//1つ前の線を消去する。
				SearchXmlInfo searchXmlInfo = new SearchXmlInfo();
				// DrawId 0 with Sequence -1 asks for the user's last stroke on the page rather
				// than a specific element.
				searchXmlInfo.DrawId = 0;
				searchXmlInfo.Sequence = -1;
				searchXmlInfo.UserId = userInfo.Id;
				catchupInfo.XmlControl.RemoveDrawEleemnt(searchXmlInfo);
			}
		}
		
		/// <summary>
		/// キャッチアップ情報全削除 .
		/// </summary>
		public void RemoveAll()
		{
			catchupInfoTable.Clear();
		}
		
		/// <summary>
		/// キャッチアップ情報取得 .
		/// </summary>
		/// <param name="pageInfo">ページ情報</param>
		public DrawInfo GetCatchupData( PageInfo pageInfo )
		{
			/// キー作成
			String key = String.Format(KEY_FORMAT, pageInfo.GId, pageInfo.DocId, pageInfo.PageNum );
			/// キャッチアップ情報検索。
			CatchupInfo catchupInfo = null;
			catchupInfoTable.TryGetValue(key , out catchupInfo);
			DrawInfo drawInfo=new DrawInfo();
			// An unknown page yields the drawing data of a new, empty CatchupInfo, never null, so
			// callers need no null check.
			if( catchupInfo == null ){
				catchupInfo = new CatchupInfo();		
			}

			drawInfo.DrawXml = catchupInfo.XmlControl.GetXml();
			// The stored list itself is handed out, so changes the caller makes to ImageInfos also
			// change the page's catch-up state.
			drawInfo.ImageInfos = catchupInfo.ImageList;
			return drawInfo;
		}

		/// <summary>
		/// キャッチアップ情報クラス
		/// </summary>
		private class CatchupInfo
		{
			/// <summary>
			/// 画像情報リスト
			/// </summary>
			private List<ImageInfo> imageList = new List<ImageInfo>();
			/// <summary>
			/// DrawXMLコントロール
			/// </summary>
			private DrawXmlControl xmlControl = new DrawXmlControl();

			/// <summary>
			/// 画像情報リスト取得
			/// </summary>
			/// <returns>画像情報リスト</returns>
			public List<ImageInfo> ImageList {
				get { return imageList; }
			}

			/// <summary>
			/// DrawXMLコントロール取得
			/// </summary>
			/// <returns>DrawXMLコントロール</returns>
			public DrawXmlControl XmlControl {
				get { return xmlControl; }
			}
		}
	}
}
