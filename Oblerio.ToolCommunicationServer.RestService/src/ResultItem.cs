using System;
using System.Runtime.Serialization;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Returns a result.
    /// </summary>
    [DataContract(Namespace = "")]
    [ContractDocumentation("Contains the result of an operation.")]
    public class ResultItem
    {
        /// <summary>
        /// Initializes an instance of the <see cref="ResultItem"/> class.
        /// </summary>
        public ResultItem()
        {
            
        }

        /// <summary>
        /// Initializes an instance of the <see cref="ResultItem"/> class.
        /// </summary>
        /// <param name="code">The result code to return.</param>
        /// <param name="message">An optional message.</param>
        public ResultItem(ResultCode code, string message = null)
        {
            // Message stays null unless given; with EmitDefaultValue off it is then left out of
            // the serialized result.
            ResultCode = code;
            Message = message;
        }

        /// <summary>
        /// The result as an enum value. This will be translated into a string as well which is what the service consumer gets.
        /// </summary>
        public ResultCode ResultCode { get; set; }

        /// <summary>
        /// An optional message of the result. This might contain technical details and may be used for technical purposes only.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Name = "message")]
        [ContractDocumentation("A message about the operation if the result code is Error.")]
        public string Message { get; set; }

        /// <summary>
        /// The enum value representing the result as a string.
        /// </summary>
        [DataMember(Name = "result")]
        [ContractDocumentation("The textual result representation, which should be Success or Error.")]
        public string Result
        {
            // Serializers see only this string form; ResultCode itself carries no DataMember and
            // is never written directly.
            get { return ResultCode.ToString(); }
            set
            {
                ResultCode code;
                // Text that names no ResultCode value leaves the current code unchanged instead of
                // failing deserialization.
                if(Enum.TryParse(value, out code))
                {
                    ResultCode = code;
                }
            }
        }
    }
}
