// Stand-in for the Windows COM library CDO (Collaboration Data Objects), which can't be had here.
// Only the members that ImageSpamScanner calls: MimeKit parses the mail and decodes its parts,
// HtmlAgilityPack turns HTML into text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HtmlAgilityPack;
using MimeKit;

namespace CDO
{
    public class Message
    {
        private MimeMessage mime;
        private string htmlBody;
        private string textBody;

        public bool AutoGenerateTextBody { get; set; }

        public Message DataSource
        {
            get { return this; }
        }

        /// <summary>
        /// The root MIME part of the loaded message.
        /// </summary>
        public IBodyPart BodyPart
        {
            get { return new BodyPart(mime.Body); }
        }

        /// <summary>
        /// With AutoGenerateTextBody set, TextBody becomes the text of this HTML: no tags, script
        /// or style, entities decoded, the text of separate elements apart by a space.
        /// </summary>
        public string HTMLBody
        {
            get { return htmlBody; }
            set
            {
                htmlBody = value;
                if (!AutoGenerateTextBody) return;
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(value);
                HtmlNodeCollection texts = doc.DocumentNode.SelectNodes("//text()[not(ancestor::script) and not(ancestor::style)]");
                textBody = texts == null ? "" : String.Join(" ", texts.Select(t => HtmlEntity.DeEntitize(t.InnerText)));
            }
        }

        public string TextBody
        {
            get { return textBody; }
        }

        /// <summary>
        /// Loads the message from the whole of an ADODB.Stream, whatever its position.
        /// </summary>
        public void OpenObject(object Source, string InterfaceName)
        {
            if (InterfaceName != "_Stream")
                throw new NotSupportedException("Only an ADODB stream (\"_Stream\") can be opened.");
            mime = MimeMessage.Load(new MemoryStream(((ADODB.Stream)Source).data.ToArray()));
        }
    }

    public interface IBodyPart
    {
        string ContentMediaType { get; }
        IEnumerable<IBodyPart> BodyParts { get; }
        string FileName { get; }
        Fields Fields { get; }
        ADODB.Stream GetDecodedContentStream();
    }

    class BodyPart : IBodyPart
    {
        private readonly MimeEntity entity;

        public BodyPart(MimeEntity entity)
        {
            this.entity = entity;
        }

        public string ContentMediaType
        {
            get { return entity.ContentType.MimeType; }
        }

        /// <summary>
        /// The children of a multipart, in order; no part has any other.
        /// </summary>
        public IEnumerable<IBodyPart> BodyParts
        {
            get
            {
                Multipart multipart = entity as Multipart;
                return multipart == null ? Enumerable.Empty<IBodyPart>() : multipart.Select(e => (IBodyPart)new BodyPart(e));
            }
        }

        public string FileName
        {
            get { return entity.ContentDisposition?.FileName ?? entity.ContentType.Name; }
        }

        public Fields Fields
        {
            get { return new Fields(entity); }
        }

        /// <summary>
        /// The body after transfer decoding, at position 0; text parts come as text in their charset.
        /// </summary>
        public ADODB.Stream GetDecodedContentStream()
        {
            ADODB.Stream stream = new ADODB.Stream();
            ((MimePart)entity).Content.DecodeTo(stream.data);
            stream.data.Position = 0;
            stream.Type = entity is TextPart ? ADODB.StreamTypeEnum.adTypeText : ADODB.StreamTypeEnum.adTypeBinary;
            stream.Charset = entity.ContentType.Charset ?? "us-ascii";
            return stream;
        }
    }

    public class Fields
    {
        private const string MailHeader = "urn:schemas:mailheader:";
        private readonly MimeEntity entity;

        internal Fields(MimeEntity entity)
        {
            this.entity = entity;
        }

        /// <summary>
        /// A header of the part as the mail writes it, or the disposition type; Value is null
        /// where the mail has none.
        /// </summary>
        public Field this[string Name]
        {
            get
            {
                if (Name == "urn:schemas:httpmail:content-disposition-type")
                    return new Field(entity.ContentDisposition?.Disposition);
                if (Name.StartsWith(MailHeader))
                    return new Field(entity.Headers[Name.Substring(MailHeader.Length)]);
                throw new NotSupportedException("Unknown field " + Name + ".");
            }
        }
    }

    public class Field
    {
        internal Field(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}
