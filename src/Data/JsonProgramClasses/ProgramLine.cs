namespace TransferXENAXData.Data.JsonProgramClasses
{
    using System;
    using TransferXENAXData.Data;
    
    /// <summary>
    /// Used internal for Json data in TransferXenaxData class (not to be used stand-alone)
    /// </summary>
    internal class ProgramLine
    {
        /// <summary>
        /// The line number.
        /// </summary>
        private int lineNbr;

        /// <summary>
        /// The line code.
        /// </summary>
        private string code;

        /// <summary>
        /// The line parameter.
        /// </summary>
        private uint parameter;

        /// <summary>
        /// The line B1.
        /// </summary>
        private uint b1;

        /// <summary>
        /// The line B0.
        /// </summary>
        private uint b0;

        /// <summary>
        /// The line remote id.
        /// </summary>
        private uint remoteId;

        /// <summary>
        /// The line percent.
        /// </summary>
        private uint percent;

        /// <summary>
        /// Gets or sets a value indicating whether Get or set the line number.
        /// </summary>
        /// <value>The LineNo.</value>
        internal int LineNbr
        {
            get => lineNbr;
            set => lineNbr = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether Get or set the Code.
        /// </summary>
        /// <value>The Code.</value>
        internal string Code
        {
            get => code;
            set => code = value;
        }

        /// <summary>
        /// Gets or sets the Parameter.
        /// </summary>
        /// <value>The Parameter.</value>
        internal uint Parameter
        {
            get => parameter;
            set => parameter = value;
        }

        /// <summary>
        /// Gets or sets the B1.
        /// </summary>
        /// <value>The B1.</value>
        internal uint B1
        {
            get => b1;
            set => b1 = value;
        }

        /// <summary>
        /// Gets or sets the B0.
        /// </summary>
        /// <value>The B0.</value>
        internal uint B0
        {
            get => b0;
            set => b0 = value;
        }

        /// <summary>
        /// Gets or sets the remote id.
        /// </summary>
        /// <value>The remote id.</value>
        internal uint RemoteID
        {
            get => remoteId;
            set => remoteId = value;
        }

        /// <summary>
        /// Gets or sets the percent.
        /// </summary>
        /// <value>The percent.</value>
        internal uint Percent
        {
            get => percent;
            set => percent = value;
        }

        /// <summary>
        /// The line must hold at least 18 characters: the code comes from the start, then fixed hex
        /// fields. Characters 4 to 10 are Parameter (7 digits), 11 and 12 are B1, 13 and 14 are B0,
        /// 15 is RemoteID and 16 and 17 are Percent.
        /// </summary>
        public ProgramLine(string data, int lineNbr)
        {
            this.LineNbr = lineNbr;
            this.Code = JsonApplication.GetCodeAtIndex(data, 0);
            // Base-16 parsing throws FormatException on a non-hex character, and Substring throws
            // if the line is shorter than a field needs.
            this.Parameter = Convert.ToUInt32(data.Substring(4, 7), 16);
            this.B1 = Convert.ToUInt32(data.Substring(11, 2), 16);
            this.B0 = Convert.ToUInt32(data.Substring(13, 2), 16);
            this.RemoteID = Convert.ToUInt32(data.Substring(15, 1), 16);
            this.Percent = Convert.ToUInt32(data.Substring(16, 2), 16);
        }
    }
}
