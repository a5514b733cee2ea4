using System;

namespace BraroNo.Annotations
{
    /// <summary>
    /// Marks a method that raises PropertyChanged, for code analysis; it has no effect at run time.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
    }
}
