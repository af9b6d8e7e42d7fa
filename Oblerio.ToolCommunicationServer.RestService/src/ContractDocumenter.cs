/*
 * Turns a WCF service contract interface into ContractInfo groups for documentation. It collects
 * the methods of the interface and of all interfaces it inherits that carry OperationContract, and
 * groups them by their WebInvoke UriTemplate. Each group becomes one ContractInfo. The result is
 * produced lazily, so the reflection work runs only when the caller enumerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Documents a service contract.
    /// </summary>
    public class ContractDocumenter
    {
        /// <summary>
        /// Documents the contracts of a service contract interface.
        /// </summary>
        /// <typeparam name="TContract">The type of the interface to document.</typeparam>
        /// <returns>The documentation contract info.</returns>
        public IEnumerable<ContractInfo> Document<TContract>() where TContract : class
        {
            var type = typeof(TContract);
            // A type without ServiceContractAttribute yields nothing instead of throwing.
            if (ContractExtensions.GetAttribute<ServiceContractAttribute>(type) != null)
            {
                // Distinct removes methods reached twice, such as through a base interface that is
                // inherited along two paths.
                var methods = GetAllMethods(type).Where(
                    x => ContractExtensions.GetAttribute<OperationContractAttribute>(x) != null).Distinct();
                var operations = methods.GroupBy(x => x.GetUriTemplate());
                // Methods with no WebInvoke template, for example those with only WebGet, fall
                // into the null group and are skipped.
                foreach (var call in operations.Where(x => x.Key != null))
                {
                    yield return new ContractInfo(call);
                }
            }
        }

        private static IEnumerable<MethodInfo> GetAllMethods(Type type)
        {
            foreach (var methodInfo in type.GetMembers().OfType<MethodInfo>())
            {
                yield return methodInfo;
            }
            // Recurses through the inherited interfaces, so deeper ancestors are visited more than
            // once; the Distinct in Document removes the repeats.
            foreach (var baseIface in type.GetInterfaces())
            {
                foreach (var methodInfo in GetAllMethods(baseIface))
                {
                    yield return methodInfo;
                }
            }
        }
    }
}
