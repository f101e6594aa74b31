using System;

namespace SOLRIMEX.ServiceLayer
{
    /// <summary>
    /// Reports whether a timestamp falls in the first, daylight-time pass of a repeated (ambiguous)
    /// hour in the given zone.
    /// </summary>
    public class DstHandler
    {
        public bool IsDSTHour(DateTimeOffset dateTimeToCheck, TimeZoneInfo timeZoneInfo)
        {
            // If the stored offset is not what the zone gives for this instant, the value was not
            // expressed in that zone, so it never counts.
            if (dateTimeToCheck.Offset != TimeZoneInfo.ConvertTime(dateTimeToCheck, timeZoneInfo).Offset)
            {
                return false;
            }
            
            if (timeZoneInfo.IsAmbiguousTime(dateTimeToCheck))
            {
                // Only the hour part of the offsets is compared. The ambiguous offsets come sorted
                // smallest first, so the second one is the daylight offset.
                if (dateTimeToCheck.Offset.Hours == timeZoneInfo.GetAmbiguousTimeOffsets(dateTimeToCheck)[1].Hours)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
