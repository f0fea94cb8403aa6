using System;
using Newtonsoft.Json.Linq;

namespace StockSubmitter.Common
{
    /// <summary>
    /// A JSON file was poorly formatted.
    /// </summary>
    public class JsonFormatException : Exception
    {
        /// <summary>
        /// Carries only a message, with no inner exception attached.
        /// </summary>
        public JsonFormatException(string msg) : base(msg) {}
    }

    /// <summary>
    /// A date was poorly formatted.
    /// </summary>
    public class RFCDateFormatException : Exception
    {
        /// <summary>
        /// Carries only a message, with no inner exception attached.
        /// </summary>
        public RFCDateFormatException(string msg) : base(msg) {}
    }
}
