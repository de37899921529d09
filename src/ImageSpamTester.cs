/*
 * Turns the features of a parsed message into an image-spam percentage. Test builds a tester whose
 * ScoreMail parses the message into an EmailInformation and stops at once when there is no HTML
 * part or no embedded image. Otherwise it runs nine scorers in a fixed order, each giving a score
 * and a maximum that are summed and logged under a test name. Of these, the scorers for the first
 * image's size, type, animation, style and common size return 0 for both values when that image
 * could not be decoded, so they drop out of both sums. Test then expresses the total as a
 * percentage of the summed maximum.
 */
using System;
using System.Collections.Generic;

using CDO;
using ADODB;
using System.Drawing.Imaging;

namespace Rensator.ORF.ImageSpamAgent
{
    public class ImageSpamTester
    {
        private Message msg;
        List<EvalLogItem> log;

		private List<CDO.IBodyPart> msgParts = new List<CDO.IBodyPart>();
        private List<CDO.IBodyPart> imageParts = new List<CDO.IBodyPart>();

        public ImageSpamTester(Message msg, List<EvalLogItem> log)
        {
            this.msg = msg;
            this.log = log;
        }

		/// <summary>
		/// Bands are checked in turn and the first match wins: 950 words falls through to the &lt;
		/// 1000 band and scores 5.31, and exactly 2000 still scores 5.2.
		/// </summary>
		private void ScoreWordCount(EmailInformation info, out double score, out double maxScore)
		{
			score = 0.0;
			maxScore = 5.57;
			if (info.WordCount == 0) score = 4.94;
			else if (info.WordCount < 500) score = 4.14;
			else if (info.WordCount < 800) score = 4.9;
            else if (info.WordCount < 1000) score = 5.31;
            else if (info.WordCount < 1100) score = 5.57;
            else if (info.WordCount < 1200) score = 5.51;
            else if (info.WordCount < 1500) score = 5.38;
            else if (info.WordCount <= 2000) score = 5.2;
            else if (info.WordCount > 2000) score = 4.78;
		}

        /// <summary>
        /// Logged as NO_PLAINTEXT_PART: a message without a plain-text part gets the full 5.2.
        /// </summary>
        private void ScorePlainTextPartPresence(EmailInformation info, out double score, out double maxScore)
        {
            maxScore = 5.2;
            if (info.HasPlainTextPart) score = 4.8;
            else score = 5.2;
        }

		private void ScoreFirstImageCIDHasAtSign(EmailInformation info, out double score, out double maxScore)
		{
			maxScore = 5.66;
			if (info.ImagePartInfo[0].CIDHasAtSign) score = 4.34;
			else score = 5.66;
		}

        private void ScoreFirstImageCIDHasDollarSign(EmailInformation info, out double score, out double maxScore)
        {
            maxScore = 6.26;
            if (info.ImagePartInfo[0].CIDHasDollarSign) score = 3.74;
            else score = 6.26;
        }

        private void ScoreFirstImageCIDStartsWithImage(EmailInformation info, out double score, out double maxScore)
        {
            maxScore = 6.26;
            if (info.ImagePartInfo[0].CIDHasDollarSign) score = 3.69;
            else score = 6.31;
        }

        /// <summary>
        /// Zero images never reach here, so the else branch means two or more images.
        /// </summary>
        private void ScoreEmbeddedImageCount(EmailInformation info, out double score, out double maxScore)
        {
            maxScore = 9.61;
            if (info.ImagePartInfo.Count == 1) score = 9.61;
            else score = 4.98;
        }

        /// <summary>
        /// An image that failed to decode scores the maximum here, while the scorers run after this
        /// one give it 0 of 0.
        /// </summary>
        private void ScoreFirstImageDecodingError(EmailInformation info, out double score, out double maxScore)
        {
            maxScore = 5.24;
            if (info.ImagePartInfo[0].CouldNotDecode) score = 5.24;
            else score = 4.76;
        }

        private void ScoreFirstImageSurface(EmailInformation info, out double score, out double maxScore)
        {
			if (info.ImagePartInfo[0].CouldNotDecode)
			{
				score = 0.0;
				maxScore = 0.0;
				return;
			}
			maxScore = 6.68;
			score = 0.0;
            // Area in pixels; the bands below do not overlap, so exactly one applies: 400 x 300 =
            // 120000 scores 6.68.
            int imageSurface = info.ImagePartInfo[0].Width * info.ImagePartInfo[0].Height;
			if (imageSurface < 70000) score = 1.16;
			if (imageSurface >= 70000 && imageSurface < 100000) score = 5.04;
			if (imageSurface >= 100000 && imageSurface < 200000) score = 6.68;			
			if (imageSurface >= 200000 && imageSurface < 300000) score = 6.47;
			if (imageSurface >= 300000 && imageSurface < 400000) score = 6.08;
			if (imageSurface >= 400000 && imageSurface < 500000) score = 4.91;
			if (imageSurface >= 500000 && imageSurface < 600000) score = 5.0;
			if (imageSurface >= 600000) score = 4.69;
        }

        /// <summary>
        /// More than one decoded frame gives the maximum 7.07; a single-frame image gets 2.93.
        /// </summary>
        private void ScoreFirstImageAnimated(EmailInformation info, out double score, out double maxScore)
        {
			if (info.ImagePartInfo[0].CouldNotDecode)
			{
				score = 0.0;
				maxScore = 0.0;
				return;
			}
			maxScore = 7.07;
            if (info.ImagePartInfo[0].Type == EmbeddedImageType.AnimatedGIF) score = 7.07;
            else score = 2.93;
        }

        /// <summary>
        /// The flag, set from a content description or location header or from the file name,
        /// lowers the score to 1.25.
        /// </summary>
        private void ScoreFirstImageOutlookStyle(EmailInformation info, out double score, out double maxScore)
        {
			if (info.ImagePartInfo[0].CouldNotDecode)
			{
				score = 0.0;
				maxScore = 0.0;
				return;
			}
            maxScore = 8.75;
			if (info.ImagePartInfo[0].LooksOutlookGenerated) score = 1.25;
			else score = 8.75;
        }

		private void ScoreFirstImageType(EmailInformation info, out double score, out double maxScore)
		{
			if (info.ImagePartInfo[0].CouldNotDecode)
			{
				score = 0.0;
				maxScore = 0.0;
				return;
			}
			maxScore = 7.28;
			score = 0.0;
			// An animated GIF counts as a GIF here and is scored again by ScoreFirstImageAnimated.
			if (info.ImagePartInfo[0].Type == EmbeddedImageType.GIF || info.ImagePartInfo[0].Type == EmbeddedImageType.AnimatedGIF) score = 7.28;
			if (info.ImagePartInfo[0].Type == EmbeddedImageType.PNG) score = 5.17;
			if (info.ImagePartInfo[0].Type == EmbeddedImageType.JPEG) score = 2.54;
			// Unknown drops out of both sums, like a decoding failure.
			if (info.ImagePartInfo[0].Type == EmbeddedImageType.Unknown)
			{
				score = 0.0;
				maxScore = 0.0;
			}
		}

		private void ScoreFirstImageCommonSize(EmailInformation info, out double score, out double maxScore)
		{
			score = 0.0;
			if (info.ImagePartInfo[0].CouldNotDecode)
			{
				score = 0.0;
				maxScore = 0.0;
				return;
			}
            maxScore = 5.25;
			int width = info.ImagePartInfo[0].Width;
			int height = info.ImagePartInfo[0].Height;
			// Common screen and icon sizes in either orientation; a match such as 640 x 480 or 480
			// x 640 scores 4.74, anything else scores 5.25.
			if (
				(
					(width == 16 && height == 16) ||
					(width == 32 && height == 32) ||
					(width == 48 && height == 48) ||
					(width == 64 && height == 64) ||
					(width == 160 && height == 100) ||
					(width == 320 && height == 200) ||
					(width == 640 && height == 480) ||
					(width == 1024 && height == 768) ||
					(width == 1152 && height == 864) ||
					(width == 1280 && height == 1024) ||
					(width == 1600 && height == 1200) ||
					(width == 1800 && height == 1440) ||
					(width == 2048 && height == 1536) ||
					(width == 100 && height == 160) ||
					(width == 200 && height == 320) ||
					(width == 480 && height == 640) ||
					(width == 768 && height == 1024) ||
					(width == 864 && height == 1152) ||
					(width == 1024 && height == 1280) ||
					(width == 1200 && height == 1600) ||
					(width == 1440 && height == 1800) ||
					(width == 1536 && height == 2048)
				)
			   )
				score = 4.74;
			else
				score = 5.25;
		}


		private void ScoreMail(out double score, out double maxScore)
		{
            score = 0.0; maxScore = 0.0;
			double tmpScore; double tmpMaxScore;
			bool hasDealbreaker = false;

			EmailInformation info = new EmailInformation();
			// The parser fills info and appends any decoding errors to the same log, ahead of the
			// scored items.
			CharacteristicsParser.Parse(msg, info, log);

            // Both checks run, so each missing requirement gets its own log entry with score and
            // maximum 0.
            if (info.HasHtmlPart == false)
            {
				hasDealbreaker = true; log.Add(new EvalLogItem("MUST_HAVE_HTML_PART", 0.0, 0.0));
            }

            if (info.ImagePartInfo.Count == 0)
            {
				hasDealbreaker = true; log.Add(new EvalLogItem("MUST_HAVE_EMBEDDED_IMAGE_PART", 0.0, 0.0));
            }

            // With a dealbreaker nothing is scored, maxScore stays 0 and Test reports 0%.
            if (!hasDealbreaker)
			{
				// The scorers below index ImagePartInfo[0], which relies on the image check above
				// having passed.
				ScoreWordCount(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("WORD_COUNT", tmpScore, tmpMaxScore));

                ScorePlainTextPartPresence(info, out tmpScore, out tmpMaxScore);
                score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("NO_PLAINTEXT_PART", tmpScore, tmpMaxScore));

				ScoreEmbeddedImageCount(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("EMBEDDED_IMAGE_COUNT", tmpScore, tmpMaxScore));

				ScoreFirstImageDecodingError(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("FIRST_IMAGE_DECODING_ERROR", tmpScore, tmpMaxScore));

				ScoreFirstImageSurface(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("FIRST_IMAGE_SURFACE", tmpScore, tmpMaxScore));

				ScoreFirstImageType(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("FIRST_IMAGE_TYPE", tmpScore, tmpMaxScore));

				ScoreFirstImageAnimated(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("FIRST_IMAGE_ANIMATED", tmpScore, tmpMaxScore));

				ScoreFirstImageOutlookStyle(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("FIRST_IMAGE_OUTLOOK_STYLE", tmpScore, tmpMaxScore));

				ScoreFirstImageCommonSize(info, out tmpScore, out tmpMaxScore);
				score += tmpScore; maxScore += tmpMaxScore; log.Add(new EvalLogItem("FIRST_IMAGE_COMMON_SIZE", tmpScore, tmpMaxScore));
			}
		}

        public static int Test(Message msg, List<EvalLogItem> log)
        {
            double score; double maxScore;

            ImageSpamTester t = new ImageSpamTester(msg, log);
            t.ScoreMail(out score, out maxScore);

            int resultInPerCentOfMaxScore = 0;
            // Percentage minus one, rounded by Convert.ToInt32 to the nearest integer (ties to
            // even): a score of 40 out of 60 gives 66.67 - 1 = 65.67, reported as 66, and a full
            // score gives 99.
            if (maxScore > 0) resultInPerCentOfMaxScore = Convert.ToInt32(100.0 / maxScore * score - 1);
            // A zero score gives -1 and is clamped to 0.
            if (resultInPerCentOfMaxScore < 0) resultInPerCentOfMaxScore = 0;

            return resultInPerCentOfMaxScore;
        }
    }
}
