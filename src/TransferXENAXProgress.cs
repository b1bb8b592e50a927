namespace TransferXENAXData
{
    /// <summary>
    /// Represents the progress of a Transfer to a XENAX.
    /// </summary>
    public class TransferXENAXProgress
    {
        /// <summary>
        /// Backing field for transferred lines
        /// </summary>
        private int transferredLines;

        /// <summary>
        /// Backing field for total lines
        /// </summary>
        private int totalLines;

        /// <summary>
        /// Gets the transferred lines.
        /// </summary>
        /// <value>The transferred lines.</value>
        public int TransferredLines
        {
            get => this.transferredLines;
            private set => this.transferredLines = value;
        }

        /// <summary>
        /// Gets the total lines.
        /// </summary>
        /// <value>The total lines.</value>
        public int TotalLines
        {
            get => this.totalLines;
            private set => this.totalLines = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferXENAXProgress" /> class.
        /// </summary>
        /// <param name="transferred">The transferred lines.</param>
        /// <param name="total">The total lines.</param>
        public TransferXENAXProgress(int transferred, int total)
        {
            this.TransferredLines = transferred;
            this.TotalLines = total;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // Multiplying before dividing keeps integer precision; for example 37 of 120 lines
            // gives 3700 / 120 = 30%. A total of zero or less reports the raw count, which also
            // avoids dividing by zero.
            return (this.TotalLines > 0) ? (this.TransferredLines * 100 / this.TotalLines) + "% completed" : this.TransferredLines + " liens transferred";
        }
    }
}
