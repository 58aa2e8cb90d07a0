using System;

namespace GalneTra.Annotations
{
    /// <summary>
    ///     Indicates that parameter is a Razor write method parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : Attribute
    {
    }
}
