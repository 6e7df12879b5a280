using System;

namespace VSDSupport
{
    public static class Utilities
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Minutes since 1970-01-01 UTC, the unit of the stored expire time.
        /// </summary>
        public static long GetNowAsMinutes()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMinutes;
        }

        /// <summary>
        /// The reason shown to the user for a status of the activation server.
        /// </summary>
        public static string GetIsActiveStatString(IsActiveStatCodes stat)
        {
            switch (stat)
            {
                case IsActiveStatCodes.statAllGood:
                    return "The serial number is active.";
                case IsActiveStatCodes.statNotFound:
                    return "The serial number was not found or is no longer active.";
                case IsActiveStatCodes.statCommFailed:
                    return "Unable to reach the activation server.";
                default:
                    return "Unknown activation status (" + (int)stat + ").";
            }
        }
    }
}
