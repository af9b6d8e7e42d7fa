// Stands in for the vendor's WBC library, Oblerio.WBCErrors: descriptions of the error numbers the
// WBC stand-in reports.
namespace Oblerio.WBCErrors
{
    using System.Collections.Generic;

    public class CWBCErrors
    {
        internal const uint NotOpen = 1;
        internal const uint NotConnected = 2;
        internal const uint InvalidPosition = 3;
        internal const uint OutOfRange = 4;
        internal const uint NotEnabled = 5;
        internal const uint ControlModeAlreadyEnabled = 0x20088500u;
        internal const uint TerminalControlModeOnOtherModule = 0x20088501u;

        private static readonly Dictionary<uint, string> s_Descriptions = new Dictionary<uint, string>
        {
            { NotOpen, "The connection is not open." },
            { NotConnected, "Not connected to the module position." },
            { InvalidPosition, "There is no module at this position." },
            { OutOfRange, "The range lies outside the process image or register table." },
            { NotEnabled, "The mode was not enabled." },
            { ControlModeAlreadyEnabled, "Control mode is already enabled." },
            { TerminalControlModeOnOtherModule, "Terminal control mode is enabled on another module." }
        };

        /// <summary>
        /// The stand-in has its descriptions in English only, whatever the language.
        /// </summary>
        public CWBCErrors(string language)
        {
        }

        public bool GetDescriptions(uint error, CWBCErrorInfo info)
        {
            string description;
            if (!s_Descriptions.TryGetValue(error, out description))
                return false;
            info.Description = description;
            return true;
        }
    }

    public class CWBCErrorInfo
    {
        public string Description { get; internal set; }
    }
}
