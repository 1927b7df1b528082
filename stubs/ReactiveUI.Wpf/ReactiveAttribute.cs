// Stand-in for ReactiveUI.Fody's ReactiveAttribute (not served here). Without the Fody weaver the
// marked property stays a plain auto-property.
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>Marks a property that ReactiveUI.Fody turns into a notifying property.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
