namespace SongeetUtils
{
    // The app that calls: the third argument of AppData.CheckAppKey.
    public enum AppType : byte
    {
        AdminApp = 1,
        UserApp = 2
    }
}

namespace SongeetUtils.Commands
{
    public enum DataStatus : byte
    {
        Active = 1
    }
}
