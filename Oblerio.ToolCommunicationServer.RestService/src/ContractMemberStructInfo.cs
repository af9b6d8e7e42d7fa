using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace Oblerio.ToolCommunicationServer.RestService
{
    /// <summary>
    /// Documentation of a struct's structure.
    /// </summary>
    public class ContractMemberStructInfo : ContractStructInfo
    {
        /// <summary>
        /// Creates a new member struct info instance.
        /// </summary>
        /// <param name="member">A reflection info about this member.</param>
        public ContractMemberStructInfo(PropertyInfo member)
            : this(member, Enumerable.Empty<Type>())
        {
        }

        internal ContractMemberStructInfo(PropertyInfo member, IEnumerable<Type> typesInStack)
            : base(member.PropertyType, typesInStack)
        {
            // The base constructor runs first, and this assumes the property has DataMember;
            // without one, dataMember is null and this throws.
            var dataMember = member.GetAttribute<DataMemberAttribute>();
            // The serialized name wins over the CLR name, e.g. "path" rather than Path.
            MemberName = dataMember.Name ?? member.Name;
            Description = member.GetAttribute<ContractDocumentationAttribute>()?.Text;
        }

        /// <summary>
        /// The description of this member.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// The member name.
        /// </summary>
        public string MemberName { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return TypeDescription + " " + MemberName;
        }
    }
}
