/*
 * Declares two enums that classify data quality and diagnostic severity.
 */
namespace EvtaNia.Models
{
    public enum DataQuality
    {
        Unavailable,
        Direct,
        Derived,
        Estimated
    }

    public enum DiagnosticSeverity
    {
        /// <summary>
        /// Unknown is the zero value, so an unset severity defaults to it.
        /// </summary>
        Unknown,
        Healthy,
        Informational,
        Moderate,
        Warning,
        High,
        Critical,
        Recovery
    }
}
