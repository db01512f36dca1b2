/*
 * Assembly-level attributes with MelonLoader's constructor shapes. They store nothing, so
 * assemblies carrying them still compile here. MelonGame may appear several times; the other two
 * may appear once.
 */
using System;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonOptionalDependenciesAttribute : Attribute
    {
        public MelonOptionalDependenciesAttribute(params string[] names) { }
    }
}
