/*
 * Builds MIME mails as strings and loads them through the ADODB and CDO stubs. Each test then runs
 * CharacteristicsParser.Parse, or ImageSpamTester.Test for whole scoring, on the loaded Message.
 * It checks the EmailInformation that comes back and the EvalLogItem entries logged along the way.
 * The Multipart and Image helpers nest, so one expression spells out a whole mail tree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ADODB;
using CDO;
using Rensator.ORF.ImageSpamAgent;
using Xunit;

namespace ImageSpamScanner.Tests
{
    public class CharacteristicsParserTests
    {
        /// <summary>
        /// These are base64 bodies for image parts. The tests expect the part built from
        /// AnimatedGif to be typed AnimatedGIF with Width 1, and parts built from Gif to decode.
        /// </summary>
        const string AnimatedGif = "R0lGODlhAQABAPAAAP8AAAAAACH5BAAAAAAAIf8LTkVUU0NBUEUyLjADAQAAACwAAAAAAQABAAACAkQBACH5BAAAAAAALAAAAAABAAEAgAAA/wAAAAICRAEAOw==";
        const string Gif = "R0lGODlhAQABAPAAAP8AAAAAACH5BAAAAAAALAAAAAABAAEAAAICRAEAOw==";
        /// <summary>
        /// The "\n\n" ends the header block, so the text after it is the part's body.
        /// </summary>
        const string Html = "Content-Type: text/html\n\n<p>Look</p>";

        /// <summary>
        /// The boundary comes from the subtype. Multipart("mixed", a, b) gives "Content-Type:
        /// multipart/mixed; boundary=\"=_mixed\"\n\n--=_mixed\na\n--=_mixed\nb\n--=_mixed--\n".
        /// Nesting "related" inside "mixed" works because the two boundaries differ.
        /// </summary>
        static string Multipart(string subtype, params string[] parts)
        {
            string boundary = "=_" + subtype;
            return "Content-Type: multipart/" + subtype + "; boundary=\"" + boundary + "\"\n\n--" + boundary + "\n" +
                String.Join("\n--" + boundary + "\n", parts) + "\n--" + boundary + "--\n";
        }

        /// <summary>
        /// Each header passed in must end in "\n", or the string must be empty; the added "\n" then
        /// closes the header block before the base64 body.
        /// </summary>
        static string Image(string type, string headers, string base64)
        {
            return "Content-Type: " + type + "\nContent-Transfer-Encoding: base64\n" + headers + "\n" + base64;
        }

        /// <summary>
        /// Loads the mail as Program.CheckMail does.
        /// </summary>
        static Message Load(string mail)
        {
            ADODB.Stream stm = new ADODB.Stream();
            stm.Open(System.Reflection.Missing.Value, ConnectModeEnum.adModeUnknown, StreamOpenOptionsEnum.adOpenStreamUnspecified, null, null);
            // The type is set to binary before Write, which takes a byte[].
            stm.Type = StreamTypeEnum.adTypeBinary;
            stm.Write(Encoding.UTF8.GetBytes("MIME-Version: 1.0\n" + mail));
            stm.SetEOS();
            Message msg = new Message();
            msg.DataSource.OpenObject(stm, "_Stream");
            // Closing is harmless here because OpenObject has already copied the stream's bytes
            // into its own buffer.
            stm.Close();
            return msg;
        }

        static EmailInformation Parse(string mail, List<EvalLogItem> log)
        {
            EmailInformation info = new EmailInformation();
            CharacteristicsParser.Parse(Load(mail), info, log);
            return info;
        }

        [Fact]
        public void EmbeddedImagesAreFoundInNestedPartsAndAttachmentsLeftOut()
        {
            List<EvalLogItem> log = new List<EvalLogItem>();
            EmailInformation info = Parse(Multipart("mixed",
                Multipart("related", Html, Image("image/gif", "", AnimatedGif)),
                Image("image/gif", "Content-Disposition: attachment\n", Gif),
                Image("image/gif", "Content-Disposition: Attachment\n", Gif),
                Image("image/png", "Content-Disposition: inline\n", "bm90IGFuIGltYWdl")), log);

            Assert.True(info.HasHtmlPart);
            // Both attachment parts are left out, whether the disposition is written "attachment"
            // or "Attachment". The two parts that count come in tree order: the GIF inside
            // "related", then the inline PNG.
            Assert.Equal(2, info.ImagePartInfo.Count);
            Assert.Equal(EmbeddedImageType.AnimatedGIF, info.ImagePartInfo[0].Type);
            Assert.Equal(1, info.ImagePartInfo[0].Width);
            Assert.False(info.ImagePartInfo[0].CouldNotDecode);
            Assert.Equal(EmbeddedImageType.PNG, info.ImagePartInfo[1].Type);
            // The PNG is still listed, flagged CouldNotDecode, and exactly one Error entry is
            // logged for it.
            Assert.True(info.ImagePartInfo[1].CouldNotDecode);
            EvalLogItem warning = Assert.Single(log);
            Assert.Equal(EvalLogItemType.Error, warning.Type);
            Assert.StartsWith("Could not decode embedded image.", warning.ErrorMessage);
        }

        [Fact]
        public void MailWhoseOnlyImageIsAnAttachmentScores0()
        {
            List<EvalLogItem> log = new List<EvalLogItem>();
            Message msg = Load(Multipart("mixed", Html, Image("image/gif", "Content-Disposition: attachment; filename=a.gif\n", Gif)));

            Assert.Equal(0, ImageSpamTester.Test(msg, log));
            // Exactly one log entry is expected, so scoring stops at the embedded-image test.
            Assert.Equal("MUST_HAVE_EMBEDDED_IMAGE_PART", Assert.Single(log).TestName);
        }

        [Fact]
        public void OutlookTraitsAndContentIdAreRead()
        {
            // The first part carries the file name Outlook.jpg and a dollar sign in its
            // Content-ID. The second carries Content-Location and a Content-ID starting "image"
            // with an at sign. The third has neither.
            EmailInformation info = Parse(Multipart("related", Html,
                Image("image/jpeg", "Content-Disposition: inline; filename=\"Outlook.jpg\"\nContent-ID: <x$y>\n", Gif),
                Image("image/gif", "Content-Location: pic.gif\nContent-ID: <image001.gif@01C0>\n", Gif),
                Image("image/gif", "Content-ID: <pic>\n", Gif)), new List<EvalLogItem>());

            Assert.True(info.ImagePartInfo[0].LooksOutlookGenerated);
            Assert.True(info.ImagePartInfo[0].CIDHasDollarSign);
            Assert.False(info.ImagePartInfo[0].CIDHasAtSign);
            // The body is GIF data declared as image/jpeg, yet Type is JPEG, so the declared media
            // type decides Type.
            Assert.Equal(EmbeddedImageType.JPEG, info.ImagePartInfo[0].Type);
            Assert.True(info.ImagePartInfo[1].LooksOutlookGenerated);
            Assert.True(info.ImagePartInfo[1].CIDHasAtSign);
            Assert.True(info.ImagePartInfo[1].CIDStartsWithImage);
            Assert.False(info.ImagePartInfo[2].LooksOutlookGenerated);
            Assert.False(info.ImagePartInfo[2].CIDStartsWithImage);
        }

        [Fact]
        public void WordsAreCountedOverTextAndHtmlParts()
        {
            // In the plain part, the quoted-printable soft break "=\n" joins the lines into "one
            // two three": 3 words, and the double space adds none. The HTML part gives "two words
            // here": 3 words, with &nbsp; separating words and style, script and comment left out.
            // Together that is 6.
            EmailInformation info = Parse(Multipart("alternative",
                "Content-Type: text/plain; charset=utf-8\nContent-Transfer-Encoding: quoted-printable\n\none  two=\n three",
                "Content-Type: text/html\n\n<html><head><style>p {}</style></head><body><p>two</p><p>words&nbsp;here</p>" +
                "<script>var a = 1;</script><!-- not counted --></body></html>"), new List<EvalLogItem>());

            Assert.True(info.HasPlainTextPart);
            Assert.Equal(6, info.WordCount);
        }
    }
}
