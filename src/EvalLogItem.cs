/*
 * One line of the evaluation log: either a scored test result or an error message, chosen by which
 * constructor is used.
 */
using System;

namespace Rensator.ORF.ImageSpamAgent
{
    /// <summary>
    /// Program prints Test items as score rows and Error items as warnings.
    /// </summary>
    public enum EvalLogItemType
    {
        Test,
        Error
    }

    public class EvalLogItem
    {
        private EvalLogItemType type;
        public EvalLogItemType Type
        {
            get { return type; }
            set { type = value; }
        }

        private string testName;
        public string TestName
        {
            get { return testName; }
            set { testName = value; }
        }

		private double testScore;
		public double TestScore
		{
			get { return testScore; }
			set { testScore = value; }
		}

		private double testMaxScore;
		public double TestMaxScore
		{
			get { return testMaxScore; }
			set { testMaxScore = value; }
		}

        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// Marks the item as Test; ErrorMessage stays null.
        /// </summary>
        public EvalLogItem(string testName, double testScore, double testMaxScore)
        {
            type = EvalLogItemType.Test;
            this.testName = testName;
            this.testScore = testScore;
			this.testMaxScore = testMaxScore;
        }

        /// <summary>
        /// Marks the item as Error; TestName stays null and both scores stay 0.
        /// </summary>
        public EvalLogItem(string errorMessage)
        {
            type = EvalLogItemType.Error;
            this.errorMessage = errorMessage;
        }
    }
}
