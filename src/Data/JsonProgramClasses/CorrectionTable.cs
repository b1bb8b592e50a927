/*
 * Holds the correction table read from the text after "bit_9": three header values found by key,
 * and number pairs that JsonApplication.ToString writes back as nested arrays.
 */
using System;
using System.Collections.Generic;

namespace TransferXENAXData.Data.JsonProgramClasses
{
    internal class CorrectionTable
    {
        internal int StartPos { get; set; }

        internal int PointDist { get; set; }

        internal int Status { get; set; }

        internal List<List<int>> CorrectionList = new List<List<int>>();

        public CorrectionTable(string data)
        {
            StartPos = JsonApplication.GetIntAfterKey(data,"\"StartPos\"");
            PointDist = JsonApplication.GetIntAfterKey(data, "\"PointDist\"");
            Status = JsonApplication.GetIntAfterKey(data, "\"Status\"");
            data = data.Substring( data.IndexOf("\"List\"") + 8, data.Length - data.IndexOf("\"List\"") - 8);
            for (int i = 0; i <= 50 && data.IndexOf("[") != -1; i++)
            {
                // Each pass cuts just after the next '[' and reads the number at the very start
                // and the one after the first comma, e.g. "12,-34]" gives 12 and -34; at most 51
                // pairs are read.
                data = data.Substring(data.IndexOf("[") + 1, data.Length - data.IndexOf("[") - 1);
                CorrectionList.Add(new List<int>());
                CorrectionList[i].Add(JsonApplication.GetIntAtIndex(data,0));
                CorrectionList[i].Add(JsonApplication.GetIntAtIndex(data,data.IndexOf(",") + 1));
            }
        }
    }
}
