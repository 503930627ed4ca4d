/*
 * Class-level attribute whose public fields carry settings for a generated class: its name and
 * namespace, the access modifiers for the class and its call methods, and static and unsafe flags.
 */
using System;

// ReSharper disable once CheckNamespace
namespace PlatformInvokeGenerator
{
    [AttributeUsage(AttributeTargets.Class)]
    internal class ExternClassAttribute : Attribute
    {
        public string GeneratedClassName;

        public string GeneratedClassNamespace;

        public AccessModifiers ClassAccessModifier;

        public AccessModifiers CallMethodsAccessModifier;

        public bool GenerateStaticClass;

        public bool GenerateUnsafeClass;
    }
}
