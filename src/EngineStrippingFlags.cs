/*
 * Values the EngineStrippingFlag option may list, any number at once.
 */
namespace AlreTro
{
    public enum EngineStrippingFlags
    {
        EnableAnalytics,
        EnablePerformanceReporting
    }
}
