/*
 * Converts a Time, read as seconds since the Unix epoch, to a UTC DateTimeOffset at millisecond
 * precision.
 */
using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Utils
{
    public static class TimeExtensions
    {
        public static DateTimeOffset ToDateTimeOffset(this Time time)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(time.Seconds * 1000));
        }
    }
}
