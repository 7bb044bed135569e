/*
 * Outcomes of station writes; StationManager maps insert exceptions to Error.
 */
namespace NorviTo.Shared.Enumerations
{
    public enum StationUpdateResult
    {
        Added,
        Updated,
        Deleted,
        NoAction,
        Error
    }
}
