namespace SongeetUtils
{
    public static class ConstantData
    {
        public const string SuccessMessage = "Success";
        public const string invalidAppKey = "Invalid AppKey !!";
        public const string DefaultGuid = "00000000-0000-0000-0000-000000000000";
        public static readonly Guid DefaultGuid2 = Guid.Empty;
        // Seconds a match waits for players before it is closed.
        public const int MatchSearchingMaxTime = 60;
    }
}
