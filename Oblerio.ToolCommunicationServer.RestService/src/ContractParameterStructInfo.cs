using System.Reflection;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Documentation of a struct's structure.
    /// </summary>
    public class ContractParameterStructInfo : ContractStructInfo
    {
        /// <summary>
        /// Creates a new parameter struct info instance.
        /// </summary>
        /// <param name="parameter">A reflection info about this parameter.</param>
        public ContractParameterStructInfo(ParameterInfo parameter)
            : base(parameter.ParameterType)
        {
            // Parameters start a fresh type stack; recursion guarding applies only within each
            // parameter's own member tree.
            ParameterName = parameter.Name;
            // The documentation comes from the parameter itself, not from its type;
            // TypeDescription still holds the type's text.
            ParameterDescription = parameter.GetAttribute<ContractDocumentationAttribute>()?.Text;
        }


        /// <summary>
        /// The parameter name.
        /// </summary>
        public string ParameterName { get; }

        /// <summary>
        /// The description of this parameter.
        /// </summary>
        public string ParameterDescription { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return TypeDescription + " " + ParameterName;
        }
    }
}
