using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Documentation of a service contract.
    /// </summary>
    public class ContractInfo
    {
        /// <summary>
        /// Creates a new contract info instance.
        /// </summary>
        /// <param name="methods">The methods of the contract.</param>
        public ContractInfo(IEnumerable<MethodInfo> methods)
        {
            var methodList = methods.ToList();
            var method = methodList.FirstOrDefault();
            // All methods in a group share one URI template, so the first one stands for the whole
            // group; an empty group gives a null Uri.
            Uri = method?.GetUriTemplate();
            // Sorted by HTTP method name so output order stays stable, e.g. DELETE, GET, POST.
            Operations = methodList
                .Select(x => new ContractOperationInfo(this, x))
                .OrderBy(x => x.Method)
                .ToList();
        }

        /// <summary>
        /// The list of operations of the contract.
        /// </summary>
        public IList<ContractOperationInfo> Operations { get; private set; }

        /// <summary>
        /// The URI of the contract.
        /// </summary>
        public string Uri { get; }

        /// <inheritdoc />
        public override string ToString() => Uri;
    }
}
