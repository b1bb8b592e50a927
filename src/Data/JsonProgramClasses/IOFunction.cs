/*
 * Holds one input or output function record, filled by parseIOFunction through the shared
 * key-search helpers of JsonApplication.
 */
namespace TransferXENAXData.Data.JsonProgramClasses
{
    internal class IOFunction
    {
        internal string Code { get; set; }
        internal int Parameter { get; set; }
        internal int B1 { get; set; }
        internal int B0 { get; set; }
        private bool isOutputFunction = false;

        internal IOFunction()
        {
            isOutputFunction = false;
            Code = "    ";
            Parameter = 0;
            B1 = 0;
            B0 = 0;
        }

        internal IOFunction(bool isOutputFunction) : this()
        {
            this.isOutputFunction = isOutputFunction;
        }

        /// <summary>
        /// Each reader takes the first match of its key, so the caller must cut the text so that
        /// this record comes first.
        /// </summary>
        internal void parseIOFunction(string data)
        {
            Code = JsonApplication.GetCodeAfterKey(data, "\"code\"");
            Parameter = JsonApplication.GetIntAfterKey(data, "\"parameter\"");
            B1 = JsonApplication.GetIntAfterKey(data, "\"b1\"");
            B0 = JsonApplication.GetIntAfterKey(data, "\"b0\"");
        }

        public override string ToString()
        {
            return string.Empty;
        }
    }
}
