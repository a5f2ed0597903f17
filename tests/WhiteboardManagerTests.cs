/*
 * Tests the whiteboard manager end to end. Every test except the one that drives DrawXmlControl
 * directly starts a Meeting with its own GM and manager process and logs clients in. Each then
 * sends requests and checks the notifications each client gets, the page data it can fetch back,
 * the log text and the cache folders. Expect skips unrelated messages, so the assertions fix the
 * order only of the messages a test waits for, while Next checks the very next message or that
 * none comes. The helpers at the end build drawing XML whose elements are keyed by drawId,
 * sequence and userId, and split a RECIEVED_PAGEDATA payload into page info, image and drawing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALTETIX.Softphone.DataMeeting.Common;
using CALTETIX.Softphone.DataMeeting.Whiteboard;
using Xunit;
using static CALTETIX.Softphone.DataMeeting.Common.WhiteboardMessageType;
using static CALTETIX.Softphone.DataMeeting.Tests.Meeting;

namespace CALTETIX.Softphone.DataMeeting.Tests
{
    /// <summary>
    /// 会議クライアントとして WhiteboardManager の各機能を確かめる
    /// </summary>
    public class WhiteboardManagerTests
    {
        /// <summary>
        /// 白紙ページの画像
        /// </summary>
        private static readonly byte[] BLANK_PAGE = File.ReadAllBytes(Path.Combine(
            Path.GetDirectoryName(typeof(WhiteboardManager).Assembly.Location), "whiteboard", "page.swf"));

        #region 起動

        /// <summary>
        /// 起動して参加し、ホワイトボードのドキュメントを返す
        /// </summary>
        [Fact]
        public void Start_ServesTheWhiteboardDocument()
        {
            // Login has already consumed one document list, so a second one answers this request.
            // Single asserts that the list holds only the whiteboard document, which has one page
            // and the group ID given at startup.
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            {
                alice.Send(REQUEST_GET_DOCUMENTLIST, alice.User.Serialize());
                DocumentInfo whiteboard = Read<List<DocumentInfo>>(alice.Expect(NOTIFY_DOCUMENTLIST)).Single();
                Assert.Equal(DocumentAttribute.WHITEBOARD, whiteboard.Attribute);
                Assert.Equal(1, whiteboard.TotalPageNum);
                Assert.Equal("group", whiteboard.GId);
            }
        }

        /// <summary>
        /// 正しくない起動引数ではエラー表示のまま参加しない
        /// </summary>
        [Fact]
        public void Start_WithBadArgumentNeverJoins()
        {
            // "LogLevel=x" is not a number, so the manager is expected not to join; with
            // waitForJoin false, the constructor does not fail on that.
            using (Meeting meeting = new Meeting("LogLevel=x", false))
            using (Client probe = new Client(meeting.Gm.Port, "probe"))
            {
                // Ten tries give the manager about 5 s to answer; no answer must come, yet the
                // process must still be running.
                Assert.False(probe.Poll(10));
                Assert.False(meeting.Manager.HasExited);
                // Killed here, so that Meeting.Dispose finds the process already exited instead of
                // waiting up to 20 s.
                meeting.Manager.Kill();
            }
        }
        #endregion

        #region 描画

        /// <summary>
        /// 通常の描画と画像は残り、マジックペンは中継だけされる
        /// </summary>
        [Fact]
        public void DrawObject_KeepsOrdinaryStrokesAndTheirImages()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                // The stroke lists one image of Size 3, and its 3 bytes follow the DrawInfo as raw
                // bytes with no length of their own.
                DrawInfo stroke = new DrawInfo { DrawXml = Drawing(Line(1, "alice")) };
                stroke.ImageInfos.Add(new ImageInfo { Filename = "a.png", Size = 3 });
                alice.Send(REQUEST_DRAW_OBJECT, Page("0", 1), stroke.Serialize(), new byte[] { 1, 2, 3 });
                // The other client receives the page, the DrawInfo text and the image bytes in the
                // same layout the sender used.
                BinaryReader notified = bob.Expect(NOTIFY_DRAW_OBJECT);
                Assert.Equal(Page("0", 1), notified.ReadString());
                Assert.Equal(stroke.Serialize(), notified.ReadString());
                Assert.Equal(new byte[] { 1, 2, 3 }, notified.ReadBytes(3));

                // A MAGICPEN stroke is still passed on to the other client, but it must not be
                // stored: the page data below holds only stroke 1.
                alice.Send(REQUEST_DRAW_OBJECT, Page("0", 1), new DrawInfo { DrawXml = Drawing(Line(2, "alice")), Type = DrawType.MAGICPEN }.Serialize());
                bob.Expect(NOTIFY_DRAW_OBJECT);

                // GetPageData leaves the reader after the page image, so the next items are the
                // stored DrawInfo and then its image bytes.
                BinaryReader page = GetPageData(alice, 1);
                Assert.Equal(Drawing(Line(1, "alice")), Read<DrawInfo>(page).DrawXml);
                Assert.Equal(new byte[] { 1, 2, 3 }, page.ReadBytes(3));
            }
        }

        /// <summary>
        /// 一時フォルダの外を指す画像は拒否され、何も残らない
        /// </summary>
        [Fact]
        public void DrawObject_RefusesAnImageOutsideTheTmpFolder()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            {
                DrawInfo stroke = new DrawInfo { DrawXml = Drawing(Line(1, "alice")) };
                // A file name with "../" that leads out of the folder the image would be saved in.
                stroke.ImageInfos.Add(new ImageInfo { Filename = "../x.png", Size = 3 });
                alice.Send(REQUEST_DRAW_OBJECT, Page("0", 1), stroke.Serialize(), new byte[] { 1, 2, 3 });
                alice.Send(REQUEST_GET_PAGEDATA, alice.User.Serialize(), Page("0", 1));

                // Next, not Expect: the page data must be the first message to arrive, so the
                // refused draw sent this client nothing before it.
                Assert.Equal(RECIEVED_PAGEDATA, alice.Next());
                // The page data is answered after the draw has been handled, so the log already
                // holds the message. x.png must not exist anywhere under the work folder.
                Assert.Contains("Recieved data is invalid.", meeting.Log);
                Assert.Empty(Directory.GetFiles(meeting.Folder, "x.png", SearchOption.AllDirectories));
            }
        }

        /// <summary>
        /// 全消去はそのユーザの最後の描画を消す
        /// </summary>
        [Fact]
        public void RemoveAllObject_RemovesTheUsersLastObject()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                // Strokes 1 and 2 come from the first client and 3 from the second; Draw waits for
                // each notification, so they are stored in this order.
                Draw(alice, Line(1, "alice"));
                Draw(alice, Line(2, "alice"));
                Draw(bob, Line(3, "bob"));
                // Remove-all from the first client takes away only its latest stroke, 2, and
                // leaves 1 and the other user's 3 in their order.
                alice.Send(REQUEST_REMOVE_ALLOBJECT, alice.User.Serialize(), Page("0", 1));
                // Waiting for the notice before asking for page data makes sure the removal has
                // been applied.
                bob.Expect(NOTIFY_REMOVE_ALLOBJECT);

                Assert.Equal(Drawing(Line(1, "alice"), Line(3, "bob")), Read<DrawInfo>(GetPageData(bob, 1)).DrawXml);
            }
        }

        /// <summary>
        /// Z軸再配置は残した描画の順を変える
        /// </summary>
        [Fact]
        public void ReplaceZOrder_MovesKeptObjects()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                Draw(alice, Line(1, "alice"));
                Draw(alice, Line(2, "alice"));
                Draw(alice, Line(3, "alice"));
                // BACK with stroke 3 moves that element to the start of the drawing, so 1, 2, 3
                // becomes 3, 1, 2.
                OperationInfo operation = new OperationInfo { DrawXml = Drawing(Line(3, "alice")), Type = OperationType.BACK };
                alice.Send(REQUEST_REPLACE_ZORDER, Page("0", 1), operation.Serialize());
                bob.Expect(NOTIFY_REPLACE_ZORDER);

                Assert.Equal(Drawing(Line(3, "alice"), Line(1, "alice"), Line(2, "alice")), Read<DrawInfo>(GetPageData(bob, 1)).DrawXml);
            }
        }

        /// <summary>
        /// 描画XMLの規則：同じ要素は置き換え、最前面へ移し、指定の要素を消す
        /// </summary>
        [Fact]
        public void DrawXmlControl_ReplacesMovesAndRemovesByKey()
        {
            DrawXmlControl control = new DrawXmlControl();
            // An empty control gives the self-closing root, not the "<share></share>" that
            // Drawing() gives with no elements.
            Assert.Equal("<share />", control.GetXml());
            control.LoadXml(Drawing(Line(1, "alice"), Line(2, "alice")));
            control.UpdateDrawElementXml(Drawing("<text drawId=\"1\" sequence=\"1\" userId=\"alice\" />"));
            control.MoveDrawElement(Drawing(Line(2, "bob"), "<text drawId=\"1\" sequence=\"1\" userId=\"alice\" />"), OperationType.FRONT);
            Assert.Equal(Drawing(Line(2, "alice"), "<text drawId=\"1\" sequence=\"1\" userId=\"alice\" />"), control.GetXml());

            // Removing by drawId 2, sequence 1 and userId leaves only the text element.
            control.RemoveDrawEleemnt(new SearchXmlInfo { DrawId = 2, Sequence = 1, UserId = "alice" });
            Assert.Equal(Drawing("<text drawId=\"1\" sequence=\"1\" userId=\"alice\" />"), control.GetXml());
        }
        #endregion

        #region ドキュメントとページ

        /// <summary>
        /// 登録は上限まで受け付け、超えるとエラーになる
        /// </summary>
        [Fact]
        public void RegisterDocument_AcceptsUntilTheListFills()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                // Sixteen registrations in a row. The sender gets each acknowledged with the new
                // DocId, "1" to "16", and the other client gets each announced as a one-element
                // array.
                for (int count = 1; count <= 16; count++)
                {
                    alice.Send(REQUEST_REGISTER_DOCUMENT, new DocumentInfo { DocName = "doc" + count, RegistUserId = "alice" }.Serialize());
                    Assert.Equal(count.ToString(), Read<DocumentInfo>(alice.Expect(NOTIFY_REGISTER_ACCEPT)).DocId);
                    Assert.Equal("doc" + count, Read<DocumentInfo[]>(bob.Expect(NOTIFY_ADD_DOCUMENT)).Single().DocName);
                }

                // The list-full notice must arrive after the 16th add-document notice, because
                // Expect in the loop drops anything before it. A 17th request is then refused with
                // DOCREGIST_OVERFLOW in NOTIFY_ERROR.
                bob.Expect(NOTIFY_DOCREGIST_OVERFLOW);
                alice.Send(REQUEST_REGISTER_DOCUMENT, new DocumentInfo { DocName = "doc17", RegistUserId = "alice" }.Serialize());
                Assert.Equal(WhiteboardError.DOCREGIST_OVERFLOW, Read<ErrorInfo>(alice.Expect(NOTIFY_ERROR)).Error);
            }
        }

        /// <summary>
        /// 配布したページは共有され、その画像が返る（無いページは白紙）
        /// </summary>
        [Fact]
        public void HandoutPageData_SharesTheDocumentAndItsPages()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                alice.Send(REQUEST_REGISTER_DOCUMENT, new DocumentInfo { DocName = "deck", RegistUserId = "alice" }.Serialize());
                // The registered document gets DocId "1", which Page("1", ...) below relies on.
                DocumentInfo deck = Read<DocumentInfo>(alice.Expect(NOTIFY_REGISTER_ACCEPT));
                // HANDOUT_PAGEDATA carries the page, the image length 3, the 3 image bytes and a
                // DrawInfo: the same layout that PageImage reads back from RECIEVED_PAGEDATA.
                alice.Send(HANDOUT_PAGEDATA, Page("1", 1), 3, new byte[] { 7, 8, 9 }, new DrawInfo { DrawXml = "<share />" }.Serialize());
                alice.Send(FINISHED_HANDOUT_PAGEDATA, deck.Serialize());
                // The first add-document notice comes from the registration and is skipped; the
                // one after FINISHED_HANDOUT_PAGEDATA shows the document as SHARE.
                bob.Expect(NOTIFY_ADD_DOCUMENT);
                Assert.Equal(DocumentAttribute.SHARE, Read<List<DocumentInfo>>(bob.Expect(NOTIFY_ADD_DOCUMENT)).Single().Attribute);

                bob.Send(REQUEST_GET_DOCUMENTLIST, bob.User.Serialize());
                // Index 1 is the handed-out document, after the whiteboard at index 0.
                Assert.Equal(DocumentAttribute.SHARE, Read<List<DocumentInfo>>(bob.Expect(NOTIFY_DOCUMENTLIST))[1].Attribute);
                bob.Send(REQUEST_GET_PAGEDATA, bob.User.Serialize(), Page("1", 1));
                Assert.Equal(new byte[] { 7, 8, 9 }, PageImage(bob.Expect(RECIEVED_PAGEDATA)));
                // Page 2 was never handed out, so the reply carries the blank page image read from
                // whiteboard/page.swf beside the manager assembly.
                bob.Send(REQUEST_GET_PAGEDATA, bob.User.Serialize(), Page("1", 2));
                Assert.Equal(BLANK_PAGE, PageImage(bob.Expect(RECIEVED_PAGEDATA)));
            }
        }

        /// <summary>
        /// 共有ページの変更が通知され、最新ページとして返る
        /// </summary>
        [Fact]
        public void ChangePage_BecomesTheSyncPage()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                // The sync page starts as page 1 of the whiteboard document "0".
                bob.Send(REQUEST_GET_SYNCPAGE, bob.User.Serialize());
                Assert.Equal(Page("0", 1), bob.Expect(NOTIFY_SYNCPAGE).ReadString());
                // After one client changes to page 2, the other is notified, and later sync-page
                // requests return page 2.
                alice.Send(REQUEST_CHANGE_PAGE, Page("0", 2));
                Assert.Equal(Page("0", 2), bob.Expect(NOTIFY_CHANGE_PAGE).ReadString());
                bob.Send(REQUEST_GET_SYNCPAGE, bob.User.Serialize());
                Assert.Equal(Page("0", 2), bob.Expect(NOTIFY_SYNCPAGE).ReadString());
            }
        }

        /// <summary>
        /// ページ追加は白紙ページを配り、上限でエラーになる（他のドキュメントには追加しない）
        /// </summary>
        [Fact]
        public void AddPage_HandsOutBlankPagesUpToTheMaximum()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                // Document "1" was never registered, so this request is expected to add nothing.
                // The totals starting at 2 below and the silence at the end check that.
                alice.Send(REQUEST_ADD_PAGE, alice.User.Serialize(), Page("1", 1));
                // The whiteboard starts with 1 page, so nine adds take it to 10. For each add, the
                // other client gets these messages in order: the updated document with its new
                // total, then the add-page notice with the new page and OK (ADDPAGE_OVERFLOW on
                // the 10th, which is still added), then the blank page image, then a change to the
                // new page.
                for (int total = 2; total <= 10; total++)
                {
                    alice.Send(REQUEST_ADD_PAGE, alice.User.Serialize(), Page("0", 1));
                    Assert.Equal(total, Read<DocumentInfo>(bob.Expect(NOTIFY_UPDATE_DOCUMENT)).TotalPageNum);
                    BinaryReader added = bob.Expect(NOTIFY_ADDPAGE);
                    Assert.Equal(Page("0", total), added.ReadString());
                    Assert.Equal(total == 10 ? WhiteboardError.ADDPAGE_OVERFLOW : WhiteboardError.OK, Read<ErrorInfo>(added).Error);
                    Assert.Equal(BLANK_PAGE, PageImage(bob.Expect(HANDOUT_PAGEDATA)));
                    Assert.Equal(Page("0", total), bob.Expect(NOTIFY_CHANGE_PAGE).ReadString());
                }

                // An 11th add is refused with NOTIFY_ERROR to the requester, and the other client
                // receives nothing for 2 s.
                alice.Send(REQUEST_ADD_PAGE, alice.User.Serialize(), Page("0", 1));
                Assert.Equal(WhiteboardError.ADDPAGE_OVERFLOW, Read<ErrorInfo>(alice.Expect(NOTIFY_ERROR)).Error);
                Assert.Null(bob.Next(2000));
            }
        }
        #endregion

        #region ロック・ログイン・終了

        /// <summary>
        /// ロックは解放まで保持され、後からログインしたクライアントにも通知される
        /// </summary>
        [Fact]
        public void Lock_IsHeldUntilReleased()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            using (Client bob = meeting.Login("bob"))
            {
                // The lock notice carries the holder's ID.
                alice.Send(REQUEST_GET_LOCK, alice.User.Serialize());
                Assert.Equal("alice", Read<UserInfo>(bob.Expect(NOTIFY_LOCK)).Id);
                // A second lock request while the lock is held gets no reply: the sync-page answer
                // sent after it must be the very next message.
                bob.Send(REQUEST_GET_LOCK, bob.User.Serialize());
                bob.Send(REQUEST_GET_SYNCPAGE, bob.User.Serialize());
                Assert.Equal(NOTIFY_SYNCPAGE, bob.Next());

                // A client that connects without Login is told of the held lock on joining, and
                // again when it sends NOTIFY_LOGIN itself.
                using (Client carol = new Client(meeting.Gm.Port, "carol"))
                {
                    Assert.Equal("alice", Read<UserInfo>(carol.Expect(NOTIFY_LOCK)).Id);
                    carol.Send(NOTIFY_LOGIN, carol.User.Serialize());
                    Assert.Equal("alice", Read<UserInfo>(carol.Expect(NOTIFY_LOCK)).Id);
                }

                // REQUEST_RELEASE_LOCK has no parts, so its payload is empty; the unlock notice
                // names the former holder.
                alice.Send(REQUEST_RELEASE_LOCK);
                Assert.Equal("alice", Read<UserInfo>(bob.Expect(NOTIFY_UNLOCK)).Id);
            }
        }

        /// <summary>
        /// ロック所持者のログアウトでロックが解除される
        /// </summary>
        [Fact]
        public void Lock_IsReleasedWhenItsHolderLogsOut()
        {
            using (Meeting meeting = new Meeting())
            using (Client bob = meeting.Login("bob"))
            {
                // Leaving this block closes the holder's connection, which the GM reports as a
                // logout; the manager must then unlock and name the holder.
                using (Client alice = meeting.Login("alice"))
                {
                    alice.Send(REQUEST_GET_LOCK, alice.User.Serialize());
                    bob.Expect(NOTIFY_LOCK);
                }

                Assert.Equal("alice", Read<UserInfo>(bob.Expect(NOTIFY_UNLOCK)).Id);
            }
        }

        /// <summary>
        /// 不正なデータはログに残り、応答されず、次の要求は処理される
        /// </summary>
        [Fact]
        public void InvalidData_IsLoggedAndNotAnswered()
        {
            using (Meeting meeting = new Meeting())
            using (Client alice = meeting.Login("alice"))
            {
                // "<PageInfo />" is sent where the user info belongs and must be refused; the
                // valid request after it is still answered.
                alice.Send(REQUEST_GET_SYNCPAGE, "<PageInfo />");
                alice.Send(REQUEST_GET_SYNCPAGE, alice.User.Serialize());
                // The answer is the first message, and no second one follows within 1 s, so the
                // bad request got no reply, not even an error.
                Assert.Equal(NOTIFY_SYNCPAGE, alice.Next());
                Assert.Null(alice.Next(1000));
                Assert.Contains("Received data is invalid", meeting.Log);
            }
        }

        /// <summary>
        /// GM の停止で会議が終わり、キャッシュが消えてプロセスが終了する
        /// </summary>
        [Fact]
        public void GmStop_EndsTheMeeting()
        {
            using (Meeting meeting = new Meeting())
            {
                // While the meeting runs, one WhiteboardCache folder exists under the work folder.
                Assert.Equal(1, meeting.CacheFolderCount);
                // Stopping the GM must make the manager exit within 20 s and remove its cache
                // folder; Meeting.Dispose then stops the GM a second time.
                meeting.Gm.Stop();
                Assert.True(meeting.Manager.WaitForExit(20000));
                Assert.Equal(0, meeting.CacheFolderCount);
            }
        }
        #endregion

        #region 補助

        /// <summary>
        /// 描画XML
        /// </summary>
        private static string Drawing(params string[] objects)
        {
            // Wraps the elements in the share root; with no elements it gives "<share></share>",
            // not "<share />".
            return "<share>" + string.Concat(objects) + "</share>";
        }

        /// <summary>
        /// 描画要素
        /// </summary>
        private static string Line(int drawId, string userId)
        {
            // Sequence is always 1, so drawId and userId alone tell strokes apart here; for
            // example, Line(2, "u") gives <line drawId="2" sequence="1" userId="u" />.
            return string.Format("<line drawId=\"{0}\" sequence=\"1\" userId=\"{1}\" />", drawId, userId);
        }

        /// <summary>
        /// ホワイトボード 1 ページ目に描画し、その通知を待つ
        /// </summary>
        private static void Draw(Client client, string line)
        {
            // Always draws on page 1 of the whiteboard, with no images. The drawer itself receives
            // NOTIFY_DRAW_OBJECT, and waiting for it means each stroke is stored before the next
            // request is sent.
            client.Send(REQUEST_DRAW_OBJECT, Page("0", 1), new DrawInfo { DrawXml = Drawing(line) }.Serialize());
            client.Expect(NOTIFY_DRAW_OBJECT);
        }

        /// <summary>
        /// ページデータを要求し、ページ画像の後（描画情報の前）まで読む
        /// </summary>
        private static BinaryReader GetPageData(Client client, int pageNum)
        {
            // Reads past the page info and the image, leaving the reader at the stored DrawInfo
            // string.
            client.Send(REQUEST_GET_PAGEDATA, client.User.Serialize(), Page("0", pageNum));
            BinaryReader reader = client.Expect(RECIEVED_PAGEDATA);
            PageImage(reader);
            return reader;
        }

        /// <summary>
        /// ページ情報を読み飛ばし、ページ画像を読む
        /// </summary>
        private static byte[] PageImage(BinaryReader reader)
        {
            // Skips the page info string, then reads an Int32 length and that many image bytes; a
            // length of 3 returns 7, 8, 9 in the hand-out test.
            reader.ReadString();
            return reader.ReadBytes(reader.ReadInt32());
        }
        #endregion
    }
}
