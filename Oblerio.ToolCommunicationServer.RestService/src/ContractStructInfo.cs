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
    public class ContractStructInfo
    {
        private static readonly Type[] ListTypes = { typeof(IEnumerable<>), typeof(IList<>), typeof(ICollection<>) };

        /// <summary>
        /// Is this struct actually a list?
        /// </summary>
        public bool IsList { get; }

        /// <summary>
        /// Is the type void?
        /// </summary>
        public bool IsVoid => TypeName == "void";

        /// <summary>
        /// The name of this struct.
        /// </summary>
        public string TypeName { get; }

        /// <summary>
        /// The description of this struct.
        /// </summary>
        public string TypeDescription { get; }

        /// <summary>
        /// The value table of this enum - if applicable.
        /// </summary>
        public IList<KeyValuePair<string, string>> Values { get; }

        /// <summary>
        /// Creates a new contract struct info instance.
        /// </summary>
        /// <param name="type">The struct type.</param>
        public ContractStructInfo(Type type)
            : this(type, Enumerable.Empty<Type>())
        {
        }

        /// <summary>
        /// Creates a new instance of the <see cref="ContractStructInfo"/> class.
        /// </summary>
        /// <param name="type">The structure type.</param>
        /// <param name="typesInStack">The types already on the stack.</param>
        protected ContractStructInfo(Type type, IEnumerable<Type> typesInStack)
        {
            if (type == null || type == typeof(void))
            {
                TypeName = "void";
                return;
            }
            // A generic type that is or implements IEnumerable<>, IList<> or ICollection<> is
            // documented as its first type argument, e.g. List<ResultItem> becomes "List of
            // ResultItem".
            if (type.IsGenericType &&
                type.GetInterfaces().Concat(new[] { type }).Where(i => i.IsGenericType).Select(i => i.GetGenericTypeDefinition()).Any(i => ListTypes.Contains(i)))
            {
                type = type.GetGenericArguments().FirstOrDefault();
                IsList = true;
            }
            else if (type.IsEnum)
            {
                try
                {
                    // Enum values go through an int cast; if the underlying type is not int the
                    // cast throws and the catch leaves Values null.
                    Values = Enum.GetValues(type).OfType<object>()
                        .Select(x => new KeyValuePair<string, string>(Enum.GetName(type, x), ((int) x).ToString()))
                        .ToList();
                }
                catch
                {
                    // ignore
                }
            }
            TypeName = IsList ? $"List of {type.Name}" :  type.Name;
            TypeDescription = type.GetAttribute<ContractDocumentationAttribute>()?.Text;
            // Tracking the types on the current path stops infinite recursion on self-referencing
            // contracts; a repeated type is shown without members.
            if (type.GetAttribute<DataContractAttribute>() != null && (typesInStack == null || !typesInStack.Contains(type)))
            {
                typesInStack = typesInStack == null ? new[] {type} : typesInStack.Concat(new[] {type});
                // Only properties marked DataMember are documented, matching what the serializer
                // emits.
                Members = type.GetProperties().Where(
                    x => x.GetAttribute<DataMemberAttribute>() != null)
                    .Select(x => new ContractMemberStructInfo(x, typesInStack))
                    .ToList();
            }
            else
            {
                Members = new List<ContractMemberStructInfo>();
            }
        }

        /// <summary>
        /// The list of members of this struct.
        /// </summary>
        public IList<ContractMemberStructInfo> Members { get; }

        /// <inheritdoc />
        public override string ToString()
        {
            return TypeDescription;
        }
    }
}
