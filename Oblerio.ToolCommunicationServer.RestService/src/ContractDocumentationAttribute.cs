using System;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// A documentation string for contracts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Interface | AttributeTargets.Parameter, Inherited = false, AllowMultiple = false)]
    public class ContractDocumentationAttribute : Attribute
    {
        /// <summary>
        /// Creates a new instance of the <see cref="ContractDocumentationAttribute"/>.
        /// </summary>
        /// <param name="text">The documentation text.</param>
        public ContractDocumentationAttribute(string text)
        {
            // Text may be null; every reader uses ?.Text, so a missing attribute gives a null
            // description too.
            Text = text;
        }

        /// <summary>
        /// The documentation.
        /// </summary>
        public string Text { get; }
    }
}
