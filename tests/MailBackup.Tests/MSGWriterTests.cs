/*
 * Tests the MSG writer on mails backed by real EML files. NewMail writes a MimeKit message with a
 * body and one attachment into a temp folder and wraps it in a Mail with matching fields. Params
 * points a CreateParams at that mail, and NewWriter obtains an IWriter from MSGWriterFactory.
 * Tests add mails with AddItem, then open the .msg files with MsgReader to check subject, sender,
 * recipients, bodies, a MAPI property and the attachment. Other tests cover duplicate subjects,
 * invalid file-name characters, over-long paths, and a direct call to MailToMSGConverter.SaveMail.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MSGWriter;
using TORTEZA.SysMessagingItems;
using TORTEZA.Writer;
using TORTEZA.Writer.SysWriterCommon;
using Xunit;
using Storage = MsgReader.Outlook.Storage;

namespace MailBackup.Tests
{
    public class MSGWriterTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder name.
        /// </summary>
        readonly string m_strDir = Path.Combine(Path.GetTempPath(), "msgwriter-" + Guid.NewGuid().ToString("N"));

        Mail NewMail(string p_strSubject, bool p_bHtml)
        {
            // CreateDirectory does nothing if the folder already exists, so calling NewMail
            // repeatedly is fine.
            Directory.CreateDirectory(m_strDir);
            MimeMessage l_objMime = new MimeMessage();
            l_objMime.From.Add(new MailboxAddress("Alice", "alice@example.com"));
            l_objMime.Subject = p_strSubject;
            BodyBuilder l_objBody = new BodyBuilder();
            if (p_bHtml) l_objBody.HtmlBody = "<p>Hello</p>"; else l_objBody.TextBody = "Hello";
            // Every mail carries this attachment; the HTML test reads it back as note.txt.
            l_objBody.Attachments.Add("note.txt", Encoding.UTF8.GetBytes("attached"));
            l_objMime.Body = l_objBody.ToMessageBody();
            string l_strPath = Path.Combine(m_strDir, Guid.NewGuid() + ".eml");
            l_objMime.WriteTo(l_strPath);
            // Exactly one of Body or HTMLBody is set, depending on p_bHtml, and Size is the
            // written file's length. Recipients come only from these strings, because the EML
            // holds just From, Subject, the body and the attachment.
            return new Mail { Subject = p_strSubject, m_strEMLFilePath = l_strPath, SenderName = "Alice", SenderEmailAddress = "alice@example.com", To = "Bob <bob@example.com>", CC = "carol@example.com", Body = p_bHtml ? null : "Hello", HTMLBody = p_bHtml ? "<p>Hello</p>" : null, Size = new FileInfo(l_strPath).Length };
        }

        CreateParams Params(Mail p_objMail, string p_strFolder)
        {
            // The subject doubles as the file name, which is why the tests look for subject.msg.
            // ShortFolderPath stays the temp folder even when the destination differs.
            return new CreateParams { objGenericMsgItem = p_objMail, DestinationFileNameWithoutExtension = p_objMail.Subject, DestinationFolderPath = p_strFolder, ShortFolderPath = m_strDir };
        }

        // The writer as WritingManager gets it: through the factory's CreateInstance.
        IWriter NewWriter()
        {
            return new MSGWriterFactory().CreateInstance(new CreateWriterParams { objMode = Mode.NEW, p_strPath = m_strDir });
        }

        [Fact]
        public void WritesOneMsgPerMailWithItsContent()
        {
            IWriter l_objWriter = NewWriter();
            Mail l_objMail = NewMail("Plain", false);
            // The Reply-To header here is expected to come out as MAPI property 0050 of the .msg.
            l_objMail.TransportMessageHeader = "Subject: Plain\r\nIn-Reply-To: <1@example.com>\r\nReply-To: Dave <dave@example.com>";
            // a name holding the separator splits into pieces that are no address; the recipients after it stay
            l_objMail.To = "Bob <bob@example.com>;\"Smith; Ann\" <ann@example.com>;Eve <eve@example.com>";
            Assert.True(l_objWriter.AddItem(new Folder(), Params(l_objMail, m_strDir)));
            Assert.True(l_objWriter.AddItem(new Folder(), Params(NewMail("Html", true), m_strDir)));
            using (Storage.Message l_objPlain = new Storage.Message(Path.Combine(m_strDir, "Plain.msg")))
            using (Storage.Message l_objHtml = new Storage.Message(Path.Combine(m_strDir, "Html.msg")))
            {
                Assert.Equal("Plain", l_objPlain.Subject);
                Assert.Equal("alice@example.com", l_objPlain.Sender.Email);
                Assert.Equal(new[] { "bob@example.com", "eve@example.com", "carol@example.com" }, l_objPlain.Recipients.Select(r => r.Email));
                Assert.Contains("Hello", l_objPlain.BodyText);
                Assert.Equal("dave@example.com", l_objPlain.GetMapiProperty("0050"));
                Assert.Contains("<p>Hello</p>", l_objHtml.BodyHtml);
                Assert.Equal("note.txt", l_objHtml.Attachments.OfType<Storage.Attachment>().Single().FileName);
            }
        }

        [Fact]
        public void SameSubjectGetsNewNameAndInvalidCharsAreReplaced()
        {
            IWriter l_objWriter = NewWriter();
            l_objWriter.AddItem(new Folder(), Params(NewMail("Re: a/b?", false), m_strDir));
            l_objWriter.AddItem(new Folder(), Params(NewMail("Re: a/b?", false), m_strDir));
            // The characters ':', '/' and '?' become underscores, so "Re: a/b?" turns into "Re_
            // a_b_". The second mail with the same name gets the suffix (1).
            Assert.True(File.Exists(Path.Combine(m_strDir, "Re_ a_b_.msg")));
            Assert.True(File.Exists(Path.Combine(m_strDir, "Re_ a_b_(1).msg")));
        }

        [Fact]
        public void LongPathIsShortenedAndReported()
        {
            IWriter l_objWriter = NewWriter();
            ExportFileInfo l_objInfo = null;
            l_objWriter.onExportFileNameChanged += p => l_objInfo = p;
            // A backslash joins the folder on every platform. The temp folder plus 200 'd's plus a
            // 60-character subject exceeds 242 characters, so the writer must shorten the path and
            // raise onExportFileNameChanged.
            string l_strLongFolder = m_strDir + "\\" + new string('d', 200);
            Assert.True(l_objWriter.AddItem(new Folder(), Params(NewMail(new string('s', 60), false), l_strLongFolder)));
            Assert.StartsWith(l_strLongFolder, l_objInfo.OriginalFileName);
            // The changed name is the file actually written, and it is at most 242 characters.
            Assert.True(l_objInfo.ChangedFileName.Length <= 242 && File.Exists(l_objInfo.ChangedFileName));
        }

        [Fact]
        public void SaveMailFallbackWritesMsg()
        {
            string l_strPath;
            bool l_bChanged;
            // SaveMail returns the written path through an out parameter, which is then opened to
            // check the subject; l_bChanged is not checked.
            Assert.True(new MailToMSGConverter().SaveMail(Params(NewMail("Fallback", true), m_strDir), out l_strPath, out l_bChanged, true));
            using (Storage.Message l_objMsg = new Storage.Message(l_strPath))
                Assert.Equal("Fallback", l_objMsg.Subject);
        }
    }
}
