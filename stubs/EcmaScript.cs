// Replacement for the maker's script engine library: only the markers that the engine reads to expose
// members and functions to scripts; they carry nothing.
using System;

namespace EcmaScript
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExposedMemberAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExposedFunctionAttribute : Attribute
    {
    }
}
