namespace EdgeOS.App;

/// <summary>How the Edge panel is being used: not there, under iCUE's widget, or as a Windows monitor.</summary>
internal enum EdgeMode { NotFound, Widget, Desktop }
