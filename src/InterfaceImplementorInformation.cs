/*
 * Pairs a type with the interface-implementation entry through which it implements an interface;
 * the debugger shows each instance by its implementor.
 */
using System.Diagnostics;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
#pragma warning disable RS0005

    [DebuggerDisplay("{Implementor}")]
    public class InterfaceImplementorInformation
    {
        public readonly TypeDefinition Implementor;
        public readonly InterfaceImplementation InterfaceImplementation;

        public InterfaceImplementorInformation(TypeDefinition implementor, InterfaceImplementation interfaceImplementation)
        {
            Implementor = implementor;
            InterfaceImplementation = interfaceImplementation;
        }
    }
}
