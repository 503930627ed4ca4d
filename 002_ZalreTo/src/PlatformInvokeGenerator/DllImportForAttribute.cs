/*
 * Method-level attribute that may be applied several times. Each use pairs a native library name
 * with an import platform and optionally sets the entry point, calling convention, character set,
 * last-error and static-call flags; derived methods do not inherit it.
 */
using System;
using System.Runtime.InteropServices;

// ReSharper disable once CheckNamespace
namespace PlatformInvokeGenerator
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = false)]
    internal class DllImportForAttribute : Attribute
    {
        public DllImportForAttribute(string dllName, ImportPlatform platform)
        {
            DllName = dllName;
            Platform = platform;
        }

        public string DllName { get; }

        public ImportPlatform Platform { get; }

        public string EntryPoint;

        public CallingConvention CallingConvention;

        public bool StaticCallMethod;

        public CharSet CharSet;

        public bool SetLastError;
    }
}
