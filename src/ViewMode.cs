/*
 * Defines three view modes with explicit integer values.
 */
namespace GalviTo;

public enum ViewMode
{
    /// <summary>
    /// Zero makes Single the default for unassigned ViewMode values.
    /// </summary>
    Single = 0,

    Wall = 1,

    Windows = 2,
}
