using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Web;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Extensions for Service API documentation stuff.
    /// </summary>
    internal static class ContractExtensions
    {
        /// <summary>
        /// Gets an attribute for a contract attribute provider in a generic way.
        /// </summary>
        /// <typeparam name="TAttribute">The attribute type to search.</typeparam>
        /// <param name="provider">An attribute provider.</param>
        /// <returns>The found attribute or <c>null</c>, if the given attribute does not exist.</returns>
        internal static TAttribute GetAttribute<TAttribute>(this ICustomAttributeProvider provider)
            where TAttribute : Attribute =>
            provider.GetCustomAttributes(typeof(TAttribute), true).OfType<TAttribute>().FirstOrDefault();

        /// <summary>
        /// Gets the URI template of a method except for <see cref="WebGetAttribute"/>, which is URI only.
        /// </summary>
        /// <param name="method">A method.</param>
        /// <returns>The found URI or <c>null</c>, if the given attribute does not exist.</returns>
        internal static string GetUriTemplate(this MethodInfo method) =>
            method.GetAttribute<WebInvokeAttribute>()?.UriTemplate;
    }
}
