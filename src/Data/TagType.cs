/*
 * Tag value kinds are numbered from 1, so a default-initialised TagType matches no member.
 */
namespace Awesome.Data
{
    public enum TagType
    {
        ActValue = 1,
        RefValue = 2,
        CounterValue = 3,
        CalculatedValue = 4,
        ConsumptionValue = 5,
        AnalyticsValue = 6
    }
}
