// Stands in for Xamarin Insights, an analytics service that can't be had here: the members the app calls
// (Report, Track, Severity). It records nothing.
using System;

namespace Xamarin
{
    public static class Insights
    {
        public enum Severity
        {
            Error,
            Critical
        }

        public static void Report(Exception exception, Severity severity)
        {
        }

        public static void Track(string trackIdentifier)
        {
        }
    }
}
