/*
 * Status-monitoring settings: an interval in seconds, 30 unless set, and its configuration section
 * name.
 */
namespace PelmeTro.API.Services;

public sealed class StatusMonitoringOptions
{
    public const string SectionName = "StatusMonitoring";
    public int IntervalSeconds { get; set; } = 30;
}
