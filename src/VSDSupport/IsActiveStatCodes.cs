namespace VSDSupport
{
    /// <summary>
    /// The status the activation server reports for a serial number; the digit it sends after
    /// STATUS: is the value.
    /// </summary>
    public enum IsActiveStatCodes
    {
        statAllGood,
        statNotFound,
        statCommFailed
    }
}
