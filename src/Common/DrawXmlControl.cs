/*
 * Holds one page's shared drawing as an XML document whose root children are drawing elements in
 * paint order, from the back first to the front last. An element is identified by its drawId,
 * sequence and userId attributes, compared as strings. Incoming fragments are parsed by
 * GetElements, matched against the current document by Find, and then imported, replaced,
 * reordered or removed. GetXml returns the current state, and LoadXml replaces it wholesale.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CALTETIX.Softphone.DataMeeting.Common
{
    /// <summary>
    /// 描画要素の検索条件
    /// </summary>
    public class SearchXmlInfo
    {
        /// <summary>
        /// 描画ID
        /// </summary>
        public int DrawId { get; set; }

        /// <summary>
        /// シーケンス
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// ユーザID
        /// </summary>
        public string UserId { get; set; }
    }

    /// <summary>
    /// 描画XMLコントロール（ルート要素の子が描画順の描画要素）
    /// </summary>
    public class DrawXmlControl
    {
        #region 変数

        /// <summary>
        /// 描画IDの属性名
        /// </summary>
        private const string DRAW_ID = "drawId";

        /// <summary>
        /// シーケンスの属性名
        /// </summary>
        private const string SEQUENCE = "sequence";

        /// <summary>
        /// ユーザIDの属性名
        /// </summary>
        private const string USER_ID = "userId";

        /// <summary>
        /// 描画XML
        /// </summary>
        private XmlDocument document = new XmlDocument();
        #endregion

        #region メソッド

        /// <summary>
        /// コンストラクタ（空の描画）
        /// </summary>
        public DrawXmlControl()
        {
            // An empty drawing is a root with no children; GetXml then returns "<share />".
            this.document.LoadXml("<share />");
        }

        /// <summary>
        /// 描画XMLを読み込む
        /// </summary>
        public void LoadXml(string xml)
        {
            this.document.LoadXml(xml);
        }

        /// <summary>
        /// 同じ描画ID・シーケンス・ユーザの要素を置き換え、無ければ最前面に追加する
        /// </summary>
        public void UpdateDrawElementXml(string xml)
        {
            // Find searches the document as already changed by earlier elements of the same
            // fragment. If a fragment holds two elements with the same key, the second replaces
            // the first.
            foreach (XmlElement element in GetElements(xml))
            {
                // Elements parsed by GetElements belong to another XmlDocument and cannot be
                // inserted here directly. ImportNode makes a deep copy owned by this document.
                XmlNode node = this.document.ImportNode(element, true);
                // GetAttribute returns an empty string for a missing attribute, so elements that
                // lack all three attributes match one another.
                XmlElement old = this.Find(element.GetAttribute(DRAW_ID), element.GetAttribute(SEQUENCE), element.GetAttribute(USER_ID));
                if (old != null)
                {
                    // ReplaceChild keeps the old element's place in the stacking order; only
                    // elements that are new go to the front.
                    this.document.DocumentElement.ReplaceChild(node, old);
                }
                else
                {
                    this.document.DocumentElement.AppendChild(node);
                }
            }
        }

        /// <summary>
        /// 指定の要素を最前面（末尾）または最背面（先頭）へ移す
        /// </summary>
        public void MoveDrawElement(string xml, OperationType type)
        {
            List<XmlElement> elements = GetElements(xml);
            if (type == OperationType.BACK)
            {
                // PrependChild puts each element first, so BACK works through the elements in
                // reverse to keep their order. For example, with document X,A,Y,B and fragment
                // A,B: B is prepended, giving B,X,A,Y, and then A, giving A,B,X,Y.
                elements.Reverse();
            }

            foreach (XmlElement element in elements)
            {
                // The target is the live node of this document, so AppendChild and PrependChild
                // move it without copying. Elements that are not found are skipped.
                XmlElement target = this.Find(element.GetAttribute(DRAW_ID), element.GetAttribute(SEQUENCE), element.GetAttribute(USER_ID));
                if (target != null && type == OperationType.BACK)
                {
                    this.document.DocumentElement.PrependChild(target);
                }
                else if (target != null)
                {
                    this.document.DocumentElement.AppendChild(target);
                }
            }
        }

        /// <summary>
        /// 要素を削除する（描画ID 0・シーケンス -1 はそのユーザの最後の要素）
        /// </summary>
        public void RemoveDrawEleemnt(SearchXmlInfo search)
        {
            // DrawId 0 together with Sequence -1 means the user's frontmost element. Otherwise the
            // numbers are compared through ToString, so an attribute written as "05" does not
            // match 5. Only one element is removed per call.
            XmlElement target = search.DrawId == 0 && search.Sequence == -1
                ? this.document.DocumentElement.ChildNodes.OfType<XmlElement>().LastOrDefault(e => e.GetAttribute(USER_ID) == search.UserId)
                : this.Find(search.DrawId.ToString(), search.Sequence.ToString(), search.UserId);
            if (target != null)
            {
                this.document.DocumentElement.RemoveChild(target);
            }
        }

        /// <summary>
        /// 描画XMLを取得する
        /// </summary>
        public string GetXml()
        {
            return this.document.OuterXml;
        }

        /// <summary>
        /// 描画ID・シーケンス・ユーザIDが一致する要素を探す
        /// </summary>
        private XmlElement Find(string drawId, string sequence, string userId)
        {
            // FirstOrDefault returns the earliest match in document order, so if several elements
            // share a key, the backmost one is used.
            return this.document.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(
                e => e.GetAttribute(DRAW_ID) == drawId && e.GetAttribute(SEQUENCE) == sequence && e.GetAttribute(USER_ID) == userId);
        }

        /// <summary>
        /// 描画XMLのルートの子要素を取得する
        /// </summary>
        private static List<XmlElement> GetElements(string xml)
        {
            XmlDocument source = new XmlDocument();
            // Invalid XML throws XmlException here. OfType drops text and comment nodes, and
            // nested elements travel inside their top-level parent.
            source.LoadXml(xml);
            return source.DocumentElement.ChildNodes.OfType<XmlElement>().ToList();
        }
        #endregion
    }
}
