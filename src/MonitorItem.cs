namespace GalviTo;

/// <summary>One monitor of a point as offered for viewing.</summary>
public sealed record MonitorItem(uint Id, string Label, ViewMode Mode = ViewMode.Single);
