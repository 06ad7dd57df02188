/*
 * Checks run before an action goes ahead, each reporting failure by throwing rather than through
 * its return value. CheckAppKey matches a key and app type, and CheckGuid parses text. CheckUser
 * loads a user, refuses one whose status is not active, and can return the user's public fields.
 */
namespace SongeetUtils
{
    public static class AppData
    {
        // Throws when no ApplicationKey row holds this key for the calling app.
        public static bool CheckAppKey(DBContext dbContext, string AppKey, byte AppType = (byte)SongeetUtils.AppType.AdminApp)
        {
            // Key and app type must match in the same row, so a key stored only for the other app
            // type fails too.
            if (!dbContext.ApplicationKey.Any(x => x.AppKey == AppKey && x.AppType == AppType))
            {
                throw new Exception(ConstantData.invalidAppKey);
            }
            return true;
        }

        public static Guid CheckGuid(string value)
        {
            // Throws FormatException for text that is not a Guid and ArgumentNullException for
            // null.
            return Guid.Parse(value);
        }

        // The user must exist and be active; with detail set, the user's details are returned.
        public static object? CheckUser(DBContext dbContext, Guid UserId, bool detail)
        {
            // First throws InvalidOperationException when no user has this id, before the status
            // is looked at.
            var user = dbContext.User.First(x => x.UserId == UserId);
            if (user.UserStatus != (byte)Commands.DataStatus.Active)
            {
                throw new Exception("This user is blocked !!");
            }
            if (!detail)
            {
                return null;
            }
            // Leaves out UserStatus, UpdatedDate and ReferByUserId.
            return new
            {
                user.UserId,
                user.UserName,
                user.MobileNo,
                user.Email,
                user.UserPhoto,
                user.ReferalCode,
                user.DOB,
                user.JoinDate,
                user.LanguageId,
                user.BonusAmount,
                user.MainAmount,
                user.WinningAmount
            };
        }
    }
}
