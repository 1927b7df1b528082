// Stand-in for ReactiveUI.Fody's ReactiveAttribute (not served here). The weaver stand-in (stubs/ReactiveUI.Fody)
// makes the marked properties of ReactiveObjects raise change notifications.
using System;

namespace ReactiveUI.Fody.Helpers
{
    /// <summary>Marks a property that ReactiveUI.Fody turns into a notifying property.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ReactiveAttribute : Attribute
    {
    }
}
