/*
 * Flattens a CDO message's MIME tree and fills an EmailInformation with what the scorer reads:
 * whether plain-text and HTML parts exist, a word count over the text bodies, and one
 * ImagePartInfo per embedded GIF, JPEG or PNG part. The static Parse runs the steps in order, with
 * the tree walk first, since the later steps read only its two flat lists. Parts that fail to
 * decode are added to the shared log as error items rather than thrown, so one bad part does not
 * stop the rest.
 */
using System;
using System.Collections.Generic;
using CDO;
using ADODB;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;

namespace Rensator.ORF.ImageSpamAgent
{
	/// <summary>
	/// Type of one embedded image; AnimatedGIF is set only after decoding finds more than one
	/// frame, and Unknown is the default.
	/// </summary>
	enum EmbeddedImageType
	{
		GIF,
		AnimatedGIF,
		JPEG,
		PNG,
		Unknown
	}

	class CharacteristicsParser
	{
		Message msg;
		EmailInformation info;
        List<EvalLogItem> log;

		/// <summary>
		/// Holds every MIME part, containers included, depth-first with each parent before its
		/// children; imageParts keeps the same order, so its first entry is the image the tester
		/// scores as the first image.
		/// </summary>
		private List<CDO.IBodyPart> parts = new List<CDO.IBodyPart>();
		private List<CDO.IBodyPart> imageParts = new List<CDO.IBodyPart>();

		public CharacteristicsParser(Message msg, EmailInformation info, List<EvalLogItem> log)
		{
			this.msg = msg;
			this.info = info;
            this.log = log;
		}

        /// <summary>
        /// Recursive walk: adds the part to parts, adds it to imageParts when it is a gif, png or
        /// jpeg part (media type compared without case) that is not an attachment, then descends
        /// into its child parts.
        /// </summary>
        private void AddMimePartToLists(CDO.IBodyPart mimePart)
        {
            parts.Add(mimePart);

            if (String.Compare(mimePart.ContentMediaType, "image/gif", true) == 0 ||
                String.Compare(mimePart.ContentMediaType, "image/png", true) == 0 ||
                String.Compare(mimePart.ContentMediaType, "image/jpeg", true) == 0)
            {
                // An image counts as embedded unless its disposition type is "attachment", in any
                // letter case.
                bool embedded = true;
                // A missing disposition leaves the image counted as embedded, and so does
                // "inline", since only "attachment" clears the flag.
                if (mimePart.Fields["urn:schemas:httpmail:content-disposition-type"].Value != null)
                {
                    embedded = !(String.Compare(mimePart.Fields["urn:schemas:httpmail:content-disposition-type"].Value.ToString(), "attachment", true) == 0);
                }
                if (embedded)
                    imageParts.Add(mimePart);
            }

            foreach (CDO.IBodyPart mp in mimePart.BodyParts)
                AddMimePartToLists(mp);
        }

		private void BuildFlatMimePartLists()
		{
			parts.Clear();
			imageParts.Clear();

            AddMimePartToLists(msg.BodyPart);
		}

		private void CollectPartTypeInfo()
		{
			// Only ever sets the flags to true, so their false state comes from a freshly created
			// EmailInformation.
			foreach (CDO.IBodyPart p in parts)
			{
				if (String.Compare(p.ContentMediaType, "text/plain", true) == 0)
					info.HasPlainTextPart = true;

				if (String.Compare(p.ContentMediaType, "text/html", true) == 0)
					info.HasHtmlPart = true;
			}
		}

		private void CollectWordCount()
		{
			int wordCount = 0;
			foreach (CDO.IBodyPart p in parts)
			{
                if (String.Compare(p.ContentMediaType, "text/plain", true) == 0 ||
                    String.Compare(p.ContentMediaType, "text/html", true) == 0)
                {
                    try
                    {
                        Stream s = p.GetDecodedContentStream();
                        string bodyText = s.ReadText(-1);

                        if (String.Compare(p.ContentMediaType, "text/html", true) == 0)
                        {
                            // HTML is turned into plain text through a scratch CDO message, whose
                            // generated TextBody drops the markup so tags are not counted as
                            // words.
                            Message m = new Message();
                            m.AutoGenerateTextBody = true;
                            m.HTMLBody = bodyText;

                            bodyText = m.TextBody;
                        }
                        
                        // Matches each non-blank character at the start of the text or after
                        // whitespace, so each run of non-blank characters counts once: "Buy  now,
                        // free" gives 3.
                        MatchCollection wc = Regex.Matches(bodyText, @"((^|\s)\S)");
                        wordCount += wc.Count;
                    }
                    catch (Exception e)
                    {
                        // A part that cannot be decoded is logged and adds no words; the other
                        // parts still count.
                        log.Add(new EvalLogItem(String.Format("Could not decode MIME part. Error message: \"{0}\".", e.Message)));
                    }
                
                }
			}

			info.WordCount = wordCount;
		}

		private void CollectImageInformation()
		{
			info.ImagePartInfo.Clear();
			foreach (CDO.IBodyPart p in imageParts)
			{
				ImagePartInfo ii = new ImagePartInfo();

                try
                {
                    if (String.Compare(p.ContentMediaType, "image/gif", true) == 0)
                        ii.Type = EmbeddedImageType.GIF;

                    if (String.Compare(p.ContentMediaType, "image/jpeg", true) == 0)
                        ii.Type = EmbeddedImageType.JPEG;

                    if (String.Compare(p.ContentMediaType, "image/png", true) == 0)
                        ii.Type = EmbeddedImageType.PNG;

                    bool hasContentMetaData = p.Fields["urn:schemas:mailheader:content-description"].Value != null ||
                                              p.Fields["urn:schemas:mailheader:content-location"].Value != null;

                    bool hasOutlookFileName = String.Compare(p.FileName, "outlook.jpg", true) == 0;

                    ii.LooksOutlookGenerated = hasOutlookFileName || hasContentMetaData;

                    if (p.Fields["urn:schemas:mailheader:content-id"].Value != null)
                    {
                        string cid = p.Fields["urn:schemas:mailheader:content-id"].Value.ToString();
                        ii.CIDHasAtSign = cid.Contains("@");
                        ii.CIDHasDollarSign = cid.Contains("$");

                        ii.CIDStartsWithImage = cid.StartsWith("<image0", StringComparison.OrdinalIgnoreCase);

                    }

                    //Load image
                    ADODB.Stream s = p.GetDecodedContentStream();
                    // The decoded ADODB stream is read through its COM IStream interface into a
                    // byte array of its full Size, which System.Drawing then loads.
                    System.Runtime.InteropServices.ComTypes.IStream comStream = (System.Runtime.InteropServices.ComTypes.IStream)s;
                    int imgSize = s.Size;
                    byte[] b = new byte[imgSize];
                    comStream.Read(b, imgSize, System.IntPtr.Zero);
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(b);

                    System.Drawing.Image img = System.Drawing.Image.FromStream(ms);
                    try
                    {
                        ii.Width = img.Width;
                        ii.Height = img.Height;

                        // Frames are counted along the first frame dimension; more than one frame
                        // overrides the Type set above with AnimatedGIF, whatever media type was
                        // declared.
                        FrameDimension d = new FrameDimension(img.FrameDimensionsList[0]);
                        if (img.GetFrameCount(d) > 1)
                            ii.Type = EmbeddedImageType.AnimatedGIF;
                    }
                    finally
                    {
                        if (img != null) img.Dispose();
                    }

                }
                catch (Exception e)
                {
                    log.Add(new EvalLogItem(String.Format("Could not decode embedded image. Error message: \"{0}\".", e.Message)));
                    // The record is still added below, and the scorers that need decoded data skip
                    // it through this flag.
                    ii.CouldNotDecode = true;
                }

				info.ImagePartInfo.Add(ii);
			}
		}

		private void Parse()
		{
			// The collectors below read only parts and imageParts, so this step has to run first.
			BuildFlatMimePartLists();

			CollectPartTypeInfo();

			CollectWordCount();
            CollectImageInformation();

		}

		public static void Parse(Message msg, EmailInformation info, List<EvalLogItem> log)
		{
			CharacteristicsParser p = new CharacteristicsParser(msg, info, log);
			p.Parse();
		}
	}


}
