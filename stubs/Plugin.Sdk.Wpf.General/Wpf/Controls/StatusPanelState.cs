// Stand-in for the maker's plugin SDK (outside code): the states a StatusPanel shows.
namespace Plugin.Sdk.Wpf.Controls;

/// <summary>State of a <see cref="StatusPanel"/>; it picks the panel's background.</summary>
public enum StatusPanelState
{
    /// <summary>Plain prompt: the panel's own background.</summary>
    Neutral,

    /// <summary>The action succeeded: green.</summary>
    Success,

    /// <summary>The action went through with a caveat: amber.</summary>
    Warning,

    /// <summary>The action failed: red.</summary>
    Error,

    /// <summary>No status to show: the panel's own background.</summary>
    Off
}
