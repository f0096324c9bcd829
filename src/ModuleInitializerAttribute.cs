namespace System.Runtime.CompilerServices
{
    // Lets the compiler mark Costura's AssemblyLoader.Attach as the module initializer; net48 lacks this class.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
