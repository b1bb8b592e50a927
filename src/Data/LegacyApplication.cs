namespace TransferXENAXData.Data
{
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Handle all legacy Xenax application data.
    /// </summary>
    /// <seealso cref="TransferXENAXData.XenaxApplication" />
    public class LegacyApplication : XenaxApplication
    {
        /// <summary>
        /// Determines whether this instance is legacy format.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is legacy format; otherwise, <c>false</c>.
        /// </returns>
        public override bool IsLegacyFormat()
        {
            return true;
        }

        /// <summary>
        /// Parses the data.
        /// </summary>
        /// <param name="fromXenax">Application lines from the Xenax.</param>
        public override void parseData(object fromXenax)
        {
            // The object must be a List<string>; any other type throws InvalidCastException at
            // this cast.
            this.parseData((List<string>)fromXenax);
        }

        /// <summary>
        /// Parses plain ASCII Xenax application data.
        /// </summary>
        /// <param name="data">The application lines.</param>
        public override void parseData(List<string> data)
        {
            // The list is stored as given, so later changes to it by the caller show up in
            // Application.
            this.Application = data;
        }

        /// <summary>
        /// Returns a <see cref="string" /> that represents this instance.
        /// </summary>
        /// <returns>
        ///   A <see cref="string" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(string.Empty);

            // Each line ends with "\n", including the last one; an empty list gives an empty
            // string.
            foreach (string line in this.Application)
            {
                sb.Append(line + "\n");
            }

            return sb.ToString();
        }
    }
}
