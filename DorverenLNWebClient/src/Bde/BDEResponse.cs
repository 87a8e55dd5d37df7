/*
 * Wraps a BDE reply. The response stream and the return value are fixed at construction, while the
 * control, information and error areas are filled in later through settable properties.
 */
namespace Dorveren.LN.WebClient.Bde
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    public class BDEResponse
    {
        public Stream ResponseStream { get; private set; }
        public int ReturnValue { get; private set; }
        /// <summary>
        /// Only a return value of exactly zero counts as success, so any other value, negative ones
        /// included, does not.
        /// </summary>
        public bool IsSuccess { get { return ReturnValue == 0; } }

        public ControlArea ControlArea { get; set; }

        public InformationArea InformationArea { get; set; }

        public ResultMessage ErrorResult { get; set; }

        public BDEResponse(Stream responseStream, int returnValue)
        {
            ResponseStream = responseStream;
            ReturnValue = returnValue;
        }

    }
}
