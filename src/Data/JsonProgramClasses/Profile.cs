namespace TransferXENAXData.Data.JsonProgramClasses
{
    using System;
    using System.Collections.Generic;
    using TransferXENAXData.Data;
    
    /// <summary>
    /// Used internal for Json data in TransferXenaxData class (not to be used stand-alone)
    /// </summary>
    internal class Profile
    {
        /// <summary>
        /// The Profils segments.
        /// </summary>
        internal List<Dictionary<string, int>> ProfileSegments;

        /// <summary>
        /// The profile segments parameters.
        /// </summary>
        private List<string> profileSegmentsParams;

        /// <summary>
        /// Backing field for profile number
        /// </summary>
        private int profileNbr;

        /// <summary>
        /// Backing field for start position
        /// </summary>
        private int startPosition;

        /// <summary>
        /// Backing field for scurve
        /// </summary>
        private int sCurve;

        /// <summary>
        /// Backing field for active segments
        /// </summary>
        private int activeSegments;

        /// <summary>
        /// Gets or sets the profile number.
        /// </summary>
        /// <value>The profile number.</value>
        internal int ProfileNbr
        {
            get => profileNbr;
            set => profileNbr = value;
        }

        /// <summary>
        /// Gets or sets the start position.
        /// </summary>
        /// <value>The start position.</value>
        internal int StartPosition
        {
            get => startPosition;
            set => startPosition = value;
        }

        /// <summary>
        /// Gets or sets the scurve.
        /// </summary>
        /// <value>The s curve.</value>
        internal int SCurve
        {
            get => sCurve;
            set => sCurve = value;
        }

        /// <summary>
        /// Gets or sets the active segments.
        /// </summary>
        /// <value>The active segments.</value>
        internal int ActiveSegments
        {
            get => activeSegments;
            set => activeSegments = value;
        }

        /// <summary>
        /// Starts with all numeric fields at zero and no segments; the four parameter names read
        /// from each segment are fixed here, in the order they are looked up.
        /// </summary>
        internal Profile()
        {
            this.ProfileNbr = 0;
            this.StartPosition = 0;
            this.SCurve = 0;
            this.ActiveSegments = 0;
            this.ProfileSegments = new List<Dictionary<string, int>>();
            this.profileSegmentsParams = new List<string>();
            this.profileSegmentsParams.Add("segment_nbr");
            this.profileSegmentsParams.Add("position");
            this.profileSegmentsParams.Add("speed");
            this.profileSegmentsParams.Add("accel");
        }

        /// <summary>
        /// Parses the profile data.
        /// </summary>
        /// <param name="data">The Data.</param>
        internal void ParseProfileData(string data)
        {
            // Each value is taken from the first occurrence of its quoted key in the whole string,
            // so a segment key with the same name further on is not picked up here.
            this.ProfileNbr = JsonApplication.GetIntAfterKey(data, "\"profile_nbr\"");
            this.StartPosition = JsonApplication.GetIntAfterKey(data, "\"start_position\"");
            this.SCurve = JsonApplication.GetIntAfterKey(data, "\"s_curve\"");
            this.ActiveSegments = JsonApplication.GetIntAfterKey(data, "\"active_segments\"");
            // Throws if "profile_segments" is missing, because IndexOf returns -1 and Substring
            // then gets a negative start; the result of this line is replaced on the next line.
            var profileSegments = data.Substring(data.IndexOf("\"profile_segments\""), data.Length - data.IndexOf("\"profile_segments\""));
            // Cuts from the first "segment_nbr" to the end, so the first segment is at the start
            // of the remaining text.
            profileSegments = data.Substring(data.IndexOf("\"segment_nbr\""), data.Length - data.IndexOf("\"segment_nbr\""));
            // At most seven segments are read. The loop test checks the full data, not the
            // remaining text, so the early return below is what ends the loop.
            for (int i = 0; i < 7 && data.IndexOf("\"segment_nbr\"") != -1; i++)
            {
                this.ProfileSegments.Add(new Dictionary<string, int>());
                foreach (string param in this.profileSegmentsParams)
                {
                    // Each lookup takes the first match in the remaining text, which starts at the
                    // current segment.
                    this.ProfileSegments[i][param] = JsonApplication.GetIntAfterKey(profileSegments, "\"" + param + "\"");
                }

                // Searching from index 1 skips the "segment_nbr" at position 0 and finds the next
                // segment, if there is one.
                if (profileSegments.IndexOf("\"segment_nbr\"", 1) == -1)
                {
                    return;
                }

                // Moves the text forward to the next segment; for example, with three segments
                // this runs twice and the third pass returns.
                profileSegments = profileSegments.Substring(profileSegments.IndexOf("\"segment_nbr\"", 1), profileSegments.Length - profileSegments.IndexOf("\"segment_nbr\"", 1));
            }
        }
    }
}
