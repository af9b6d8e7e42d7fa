using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Documentation of a service contract.
    /// </summary>
    public class ContractOperationInfo
    {
        /// <summary>
        /// Creates a new operation contract info instance.
        /// </summary>
        /// <param name="contract">The parent contract.</param>
        /// <param name="method">The operation method.</param>
        public ContractOperationInfo(ContractInfo contract, MethodInfo method)
        {
            Contract = contract;
            // Assumes every documented method carries WebInvoke; Document groups only such
            // methods, and a method without it would throw here.
            var attribute = method.GetAttribute<WebInvokeAttribute>();
            Method = attribute.Method;
            Result = new ContractStructInfo(method.ReturnType);
            Description = method.GetAttribute<ContractDocumentationAttribute>()?.Text;
            Parameters =
                method.GetParameters()
                    .Select(x => new ContractParameterStructInfo(x))
                    .ToList();
        }

        private ContractInfo Contract { get; }

        /// <summary>
        /// The HTTP method to call.
        /// </summary>
        public string Method { get; }

        /// <summary>
        /// The result type info.
        /// </summary>
        public ContractStructInfo Result { get; }

        /// <summary>
        /// The description of what this function does.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// The function's parameters.
        /// </summary>
        public IList<ContractParameterStructInfo> Parameters { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            var paramList = string.Join(", ", Parameters);
            return Method + " " + Contract.Uri + " (" + paramList + ")";
        }
    }
}
