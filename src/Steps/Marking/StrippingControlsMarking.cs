/*
 * Handles the stripping-control attributes during marking. The attributes themselves never keep
 * their targets alive. On each processed type, they cause required interfaces, members flagged as
 * required, derived classes and interface implementors to be marked. On every processed type or
 * member, any attribute usage whose attribute class is itself flagged to require its usages is
 * kept. Derived and implementor lists come from the marker's annotations, and interface matching
 * relies on Cecil resolution.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Awesome;
using Unity.Cecil.Awesome.Comparers;
using AlreTro.StrippingControls;

namespace AlreTro.Steps.Marking
{
    public class StrippingControlsMarking : BaseMarkStepExtension
    {
        public StrippingControlsMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        /// <summary>
        /// Returning true with value false answers "do not mark" for the five stripping-control
        /// attributes. Any other attribute returns false, so this extension gives no answer for it.
        /// </summary>
        public override bool ShouldMarkCustomAttribute(CustomAttribute ca, ICustomAttributeProvider provider, out bool value)
        {
            if (AttributeHelpers.IsRequiredInterface(ca) ||
                AttributeHelpers.IsRequireAttributeUsages(ca) ||
                AttributeHelpers.IsRequiredMember(ca) ||
                AttributeHelpers.IsRequireDerived(ca) ||
                AttributeHelpers.IsRequireImplementors(ca))
            {
                // These attributes should not keep the types/members alive as the annotating attributes might also get removed
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Events, fields, properties and methods all get the same treatment: only their attribute
        /// usages are checked. Required-member handling happens per declaring type instead.
        /// </summary>
        public override void DoAdditionalEventProcessing(EventDefinition evt)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(evt);
        }

        public override void DoAdditionalFieldProcessing(FieldDefinition field)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(field);
        }

        public override void DoAdditionalPropertyProcessing(PropertyDefinition property)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(property);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            ProcessCustomAttributeProviderForRequireAttributeUsages(method);
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // Each RequiredInterface usage is validated and processed on its own, so a type may
            // name several interfaces. An invalid one throws before the later steps for this type
            // run.
            foreach (var attr in type.CustomAttributes)
            {
                if (AttributeHelpers.IsRequiredInterface(attr))
                    ProcessRequiredInterfaceAttribute(type, attr);
            }

            ProcessCustomAttributeProviderForRequireAttributeUsages(type);
            ProcessTypeForRequiredMembers(type);

            // RequireDerived is honoured only on classes and RequireImplementors only on
            // interfaces. On other kinds of type, the attribute has no effect here.
            if (type.IsClass && type.CustomAttributes.Any(AttributeHelpers.IsRequireDerived))
                ProcessTypeWithRequireDerivedAttribute(type);

            if (type.IsInterface && type.CustomAttributes.Any(AttributeHelpers.IsRequireImplementors))
                ProcessTypeWithRequireImplementorsAttribute(type);
        }

        /// <summary>
        /// Marks the methods, properties, fields and events declared directly on the type that
        /// carry RequiredMember. A required property also has its getter and setter marked. Either
        /// accessor may be null, for example on a get-only property.
        /// </summary>
        void ProcessTypeForRequiredMembers(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (IsRequiredMember(method))
                    MarkMethod(method);
            }

            foreach (var prop in type.Properties)
            {
                if (IsRequiredMember(prop))
                {
                    MarkProperty(prop);

                    MarkMethodIfNotNull(prop.GetMethod);
                    MarkMethodIfNotNull(prop.SetMethod);
                }
            }

            foreach (var field in type.Fields)
            {
                if (IsRequiredMember(field))
                    MarkField(field);
            }

            foreach (var evt in type.Events)
            {
                if (IsRequiredMember(evt))
                    MarkEvent(evt);
            }
        }

        void ProcessTypeWithRequireDerivedAttribute(TypeDefinition type)
        {
            // A null result means no derived types are recorded, so nothing is marked.
            var derived = Context.Annotations.GetDerived(type);

            if (derived == null)
                return;

            foreach (var t in derived)
                MarkType(t);
        }

        void ProcessTypeWithRequireImplementorsAttribute(TypeDefinition type)
        {
            // Each entry marks both the implementing type and its interface-implementation record,
            // so the link to the interface is kept along with the type.
            var implementors = Context.Annotations.GetImplementors(type);

            if (implementors == null)
                return;

            foreach (var implementation in implementors)
            {
                MarkType(implementation.Implementor);
                MarkInterfaceImplementation(implementation.InterfaceImplementation);
            }
        }

        /// <summary>
        /// Checks the attribute class, not the usage. For example, a field annotated with an
        /// attribute whose class carries RequireAttributeUsages has that usage marked.
        /// </summary>
        void ProcessCustomAttributeProviderForRequireAttributeUsages(ICustomAttributeProvider provider)
        {
            foreach (var attr in provider.CustomAttributes)
            {
                // First mark required usages
                if (TypeHasAttributeWithRequireAttributeUsages(attr.AttributeType))
                    MarkCustomAttribute(attr);
            }
        }

        bool IsRequiredMember(IMemberDefinition member)
        {
            return member.CustomAttributes.Any(AttributeHelpers.IsRequiredMember);
        }

        bool TypeHasAttributeWithRequireAttributeUsages(TypeReference attributeType)
        {
            var attrType = attributeType.Resolve();

            // An attribute type that cannot be resolved counts as not requiring its usages, rather
            // than failing.
            if (attrType == null)
                return false;

            return attrType.CustomAttributes.Any(AttributeHelpers.IsRequireAttributeUsages);
        }

        void ProcessRequiredInterfaceAttribute(TypeDefinition type, CustomAttribute attr)
        {
            // The first constructor argument must be the interface type; anything that is not a
            // TypeReference throws.
            var requiredInterfaceType = attr.ConstructorArguments[0].Value as TypeReference;
            if (requiredInterfaceType == null)
                throw new InvalidStrippingControlAttributeException($"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  Could not determine interface type");

            // ToArray runs the lazy iterator here, so a resolution failure inside
            // MatchingRequiredInterfaces throws at this point.
            var matchingInterface = MatchingRequiredInterfaces(type, requiredInterfaceType).ToArray();

            if (matchingInterface.Length == 0)
                throw new InvalidStrippingControlAttributeException($"Invalid stripping attribute `{attr.AttributeType}` on `{type}`.  No interface of type `{requiredInterfaceType}`");

            foreach (var iface in matchingInterface)
                MarkInterfaceImplementation(iface);
        }

        /// <summary>
        /// Only interfaces listed directly on the type are searched. A match yields the
        /// InterfaceImplementation record, not just the type.
        /// </summary>
        IEnumerable<InterfaceImplementation> MatchingRequiredInterfaces(TypeDefinition type, TypeReference interfaceType)
        {
            // A closed generic such as IEnumerable<int> is compared structurally, so an
            // IEnumerable<string> implementation on the type does not match it.
            if (interfaceType is GenericInstanceType typeRef)
            {
                foreach (var i in type.Interfaces)
                {
                    if (TypeReferenceEqualityComparer.AreEqual(i.InterfaceType, typeRef))
                        yield return i;
                }

                yield break;
            }

            // Any other reference is compared by resolved definition. Because resolving a generic
            // instance gives its element definition, an open IEnumerable<> matches every closed
            // IEnumerable<T> the type lists.
            var resolvedInterfaceType = interfaceType.Resolve();
            if (resolvedInterfaceType == null)
                throw new InvalidStrippingControlAttributeException($"Could not resolve required interface type : {interfaceType}");

            foreach (var i in type.Interfaces)
            {
                if (i.InterfaceType.Resolve() != resolvedInterfaceType)
                    continue;

                yield return i;
            }
        }
    }
}
