/*
 * Plain data holders passed from CharacteristicsParser to the scorer: EmailInformation describes
 * the whole message and holds one ImagePartInfo per embedded image, in the order the MIME walk
 * found them.
 */
using System;
using System.Collections.Generic;

namespace Rensator.ORF.ImageSpamAgent
{
	/// <summary>
	/// Features of one embedded image, filled field by field during decoding; when CouldNotDecode
	/// is true the later fields may still hold their defaults.
	/// </summary>
	class ImagePartInfo
	{
		private bool couldNotDecode;
		public bool CouldNotDecode
		{
			get { return couldNotDecode; }
			set { couldNotDecode = value; }
		}

		/// <summary>
		/// Unknown stays only when no media-type check matched.
		/// </summary>
		private EmbeddedImageType type = EmbeddedImageType.Unknown;
		public EmbeddedImageType Type
		{
			get { return type; }
			set { type = value; }
		}

        private int width;
        public int Width
        {
            get { return width; }
            set { width = value; }
        }

        private int height;
        public int Height
        {
            get { return height; }
            set { height = value; }
        }

        private bool looksOutlookGenerated;
        public bool LooksOutlookGenerated
        {
            get { return looksOutlookGenerated; }
            set { looksOutlookGenerated = value; }
        }

		private bool cidHasAtSign;
		public bool CIDHasAtSign
		{
			get { return cidHasAtSign; }
			set { cidHasAtSign = value; }
		}

        private bool cidHasDollarSign;
        public bool CIDHasDollarSign
        {
            get { return cidHasDollarSign; }
            set { cidHasDollarSign = value; }
        }

        private bool cidStartsWithImage;
        public bool CIDStartsWithImage
        {
            get { return cidStartsWithImage; }
            set { cidStartsWithImage = value; }
        }
	}

    class EmailInformation
    {
        private bool hasHtmlPart = false;
        public bool HasHtmlPart
        {
            get { return hasHtmlPart; }
            set { hasHtmlPart = value; }
        }

		private bool hasPlainTextPart = false;
		public bool HasPlainTextPart
		{
			get { return hasPlainTextPart; }
			set { hasPlainTextPart = value; }
		}

        /// <summary>
        /// Total over the text/plain and text/html parts, with HTML counted after conversion to
        /// text.
        /// </summary>
        private int wordCount;
        public int WordCount
        {
            get { return wordCount; }
            set { wordCount = value; }
        }

        private List<ImagePartInfo> imagePartInfo = new List<ImagePartInfo>();
        /// <summary>
        /// The reference is read-only, but callers add entries to and clear the returned list.
        /// </summary>
        public List<ImagePartInfo> ImagePartInfo
        {
            get { return imagePartInfo; }
        }
    }
}
