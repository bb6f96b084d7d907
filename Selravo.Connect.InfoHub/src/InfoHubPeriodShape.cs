/*
 * Lists four internal period shapes, numbered zero to three in declared order.
 */
namespace Selravo.Connect.InfoHub;

internal enum InfoHubPeriodShape
{
    MeasureCalendar,
    MeasureCalendarAttributes,
    MeasureEvent,
    EventOccurrences
}
