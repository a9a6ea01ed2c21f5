using System.IO;

namespace Dorveren.LN.WebClient.Bde
{
    /// <summary>
    ///     Class containing the response data as received by the BDE engine on the IDO server.
    /// </summary>
    public class BDEResponse
    {
        /// <summary>
        ///     Gets the response stream.
        /// </summary>
        public Stream ResponseStream { get; private set; }

        /// <summary>
        ///     Gets the return value.
        /// </summary>
        public int ReturnValue { get; private set; }

        /// <summary>
        ///     Indicates whether this is a successful result (ReturnValue is 0).
        /// </summary>
        public bool IsSuccess { get { return ReturnValue == 0; } }

        /// <summary>
        ///     Gets or sets the control area.
        /// </summary>
        public ControlArea ControlArea { get; set; }

        /// <summary>
        ///     Gets or sets the information area.
        /// </summary>
        public InformationArea InformationArea { get; set; }

        /// <summary>
        ///     Gets or sets the error result.
        /// </summary>
        public ResultMessage ErrorResult { get; set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="BDEResponse" /> class and sets default values.
        /// </summary>
        /// <param name="responseStream">Response stream.</param>
        /// <param name="returnValue">The return value.</param>
        public BDEResponse(Stream responseStream, int returnValue)
        {
            // The stream is stored as given; this class never reads, resets or disposes it.
            ResponseStream = responseStream;
            // Only 0 counts as success; any other value, negative included, makes IsSuccess false.
            ReturnValue = returnValue;
        }
    }
}
