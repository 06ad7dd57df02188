/*
 * Exercises the player dashboard, tournament, competition, OTP and user endpoints by seeding rows
 * directly and asserting on the replies and on stored User rows. NewUser is shared with the match
 * and wallet tests through using static. It seeds a user whose referral code is built from its
 * mobile number. SendOtp and Verify wrap the two OTP calls: a test sends first and verifies with
 * the returned OTPId, and SaveUser registration needs an OTP that has already been verified.
 */
using SongeetUtils.Models;
using Xunit;
using static AlvoDor.Tests.Api;

namespace AlvoDor.Tests;

public class PlayerAppTests
{
    /// <summary>
    /// Status defaults to 1, and 2 is the blocked state that sendOTP refuses. The referral code is
    /// "REF" plus the mobile number, so tests can read it back from the returned object.
    /// </summary>
    public static User NewUser(string mobileNo, byte status = 1, decimal bonus = 0, decimal main = 0, decimal winning = 0)
    {
        var user = new User { UserId = Guid.NewGuid(), UserName = "user " + mobileNo, MobileNo = mobileNo, ReferalCode = "REF" + mobileNo, JoinDate = DateTime.Now, UserStatus = status, BonusAmount = bonus, MainAmount = main, WinningAmount = winning };
        Seed(user);
        return user;
    }

    [Fact]
    public void DashboardListsActiveLanguagesWithTheirActiveCategoriesOnly()
    {
        Language withCategory = new() { LanguageName = "Bengali", Status = 1 }, withoutCategory = new() { LanguageName = "Odia", Status = 1 };
        Seed(withCategory, withoutCategory);
        // Odia's only category has status 2, so Odia must drop out. Bengali has one active and one
        // inactive category.
        Seed(new Category { CategoryName = "Baul", LanguageId = withCategory.LanguageId, Status = 1 }, new Category { CategoryName = "Retired", LanguageId = withCategory.LanguageId, Status = 2 },
            new Category { CategoryName = "Hidden", LanguageId = withoutCategory.LanguageId, Status = 2 });

        var languages = Post("/user/Dashboard/LanguageCategoryList", null, PlayerKey).List("LanguageList");
        Assert.DoesNotContain(languages, x => x.Text("languageName") == "Odia");
        var bengali = languages.Single(x => x.Text("languageName") == "Bengali");
        // The exact sequence check proves that Retired is left out, not just that Baul is present.
        Assert.Equal(new[] { "Baul" }, bengali.List("categoryList").Select(x => x.Text("categoryName")));
    }

    [Fact]
    public void TournamentsStillAheadTodayAndCategoriesOfActiveLanguagesAreListed()
    {
        Language active = new() { LanguageName = "Kannada", Status = 1 }, inactive = new() { LanguageName = "Konkani", Status = 2 };
        Seed(active, inactive);
        Category shown = new() { CategoryName = "Bhavageete", LanguageId = active.LanguageId, Status = 1 }, dropped = new() { CategoryName = "Mando", LanguageId = inactive.LanguageId, Status = 1 };
        Seed(shown, dropped);
        // 23:59:59 is still ahead of the time of day except in the day's last second, while
        // midnight (TimeSpan.Zero) is never ahead. Only Midnight should be listed.
        Seed(new Tournament { TournamentId = Guid.NewGuid(), TournamentName = "Midnight", CategoryId = shown.CategoryId, StartTime = new TimeSpan(23, 59, 59), Status = 1 },
            new Tournament { TournamentId = Guid.NewGuid(), TournamentName = "Dawn", CategoryId = shown.CategoryId, StartTime = TimeSpan.Zero, Status = 1 });

        // Filtering on this test's category name ignores tournaments seeded by other tests.
        var tournaments = Post("/user/Tournament/TournamentList", null, PlayerKey).List("TournamentList").Where(x => x.Text("categoryName") == "Bhavageete");
        Assert.Equal("Midnight", Assert.Single(tournaments).Text("tournamentName"));

        // Mando is itself active but belongs to an inactive language, so it must be absent.
        var categories = Post("/user/Tournament/CategoryList", new { }, PlayerKey).List("CategoryList").Select(x => x.Text("categoryName")).ToList();
        Assert.Contains("Bhavageete", categories);
        Assert.DoesNotContain("Mando", categories);
    }

    [Fact]
    public void GameListsKeepActiveGamesOfActiveTiersInBothCompetitionControllers()
    {
        // The tier is active and gets one active and one inactive game. The retired tier (status
        // 2) gets an active game, which must still be hidden.
        Player tier = new() { PlayerId = Guid.NewGuid(), NoOfPlayers = 3, Status = 1 }, retired = new() { PlayerId = Guid.NewGuid(), NoOfPlayers = 5, Status = 2 };
        Seed(tier, retired, new Game { GameId = Guid.NewGuid(), PlayerId = tier.PlayerId, GameName = "Trio", Status = 1 },
            new Game { GameId = Guid.NewGuid(), PlayerId = tier.PlayerId, GameName = "Trio off", Status = 2 }, new Game { GameId = Guid.NewGuid(), PlayerId = retired.PlayerId, GameName = "Quintet", Status = 1 });

        foreach (var controller in new[] { "/user/Competition", "/api/Competition" })
        {
            // PlayerId = Empty asks for games across all tiers. Other tests' games may appear, so
            // only containment is checked here.
            var all = PostEncrypted(controller + "/GameList", new { PlayerId = Empty }, PlayerKey).List("GameList").Select(x => x.Text("gameName")).ToList();
            Assert.Contains("Trio", all);
            Assert.DoesNotContain("Trio off", all);
            Assert.DoesNotContain("Quintet", all);
            var ofTier = PostEncrypted(controller + "/GameList", new { tier.PlayerId }, PlayerKey).List("GameList");
            Assert.Equal("Trio", Assert.Single(ofTier).Text("gameName"));
        }
        // The user route takes a null plain body and the api route an encrypted one. The tier
        // appears once in each list, hence the count of 2.
        var tiers = Post("/user/Competition/PlayerList", null, PlayerKey).List("PlayerList").Concat(PostEncrypted("/api/Competition/PlayerList", new { }, PlayerKey).List("PlayerList")).Select(x => x.Text("playerId")).ToList();
        Assert.Equal(2, tiers.Count(x => x == tier.PlayerId.ToString()));
        Assert.DoesNotContain(retired.PlayerId.ToString(), tiers);
    }

    static int SendOtp(string mobileNo)
    {
        return Post("/user/OTP/sendOTP", new { MobileNo = mobileNo }, PlayerKey).GetProperty("OTPId").GetInt32();
    }

    static System.Text.Json.JsonElement Verify(int otpId, string code)
    {
        return Post("/user/OTP/OTPVerification", new { OTPId = otpId, OneTimePassword = code }, PlayerKey);
    }

    [Fact]
    public void OtpIsRefusedWhenWrongUsedOrOldAndSignsInAKnownNumber()
    {
        var user = NewUser("9100000001");
        int otpId = SendOtp(user.MobileNo!);
        // "0000" is refused, and the test treats "1234" as the accepted code. After one successful
        // use, the same OTP is reported as expired.
        Assert.Equal("Incorrect OTP !!", Verify(otpId, "0000").Message());
        var signedIn = Verify(otpId, "1234");
        Assert.Equal(user.UserId.ToString(), signedIn.GetProperty("UserDetail").Text("userId"));
        Assert.Equal("This OTP is expired !!", Verify(otpId, "1234").Message());

        // An active OTP with the accepted code, but created 11 minutes ago.
        var old = new OTP { MobileNo = "9100000002", OneTimePassword = "1234", CreatedDate = DateTime.Now.AddMinutes(-11), IsActive = true };
        Seed(old);
        Assert.Equal("This OTP is expired !!", Verify(old.OTPId, "1234").Message());

        NewUser("9100000003", status: 2);
        // A blocked user (status 2) is stopped at the send step, before any OTP is verified.
        Assert.Equal("This user is blocked !!", Post("/user/OTP/sendOTP", new { MobileNo = "9100000003" }, PlayerKey).Message());

        // The OTP controller also exposes UpdateLanguage, and the change is checked in the stored
        // row.
        Assert.Equal("Success", Post("/user/OTP/UpdateLanguage", new { user.UserId, LanguageId = 7 }, PlayerKey).Message());
        Assert.Equal(7, Db(db => db.User.Single(x => x.UserId == user.UserId).LanguageId));
    }

    [Fact]
    public void SaveUserRegistersFromAVerifiedOtpAndUpdatesTheProfile()
    {
        int otpId = SendOtp("9200000001");
        Verify(otpId, "1234");
        // UserId = Empty together with a verified OTPId registers a new user. The mobile number
        // comes from the OTP, not from the body.
        var registered = Post("/user/User/SaveUser", new { OTPId = otpId, User = new { UserId = Empty, UserName = "Meera", Email = "meera@example.com" } }, PlayerKey).GetProperty("UserDetail");
        Assert.Equal(("9200000001", "Meera"), (registered.Text("mobileNo"), registered.Text("userName")));
        // The new code is REF followed by five or six digits, unlike the REF-plus-mobile codes
        // from NewUser.
        Assert.Matches("^REF[0-9]{5,6}$", registered.Text("referalCode"));
        var userId = registered.Text("userId");

        // Saving again with the existing UserId and no OTPId updates only the name, and the mobile
        // number stays.
        Post("/user/User/SaveUser", new { User = new { UserId = userId, UserName = "Meera R" } }, PlayerKey);
        Assert.Equal("Success", Post("/user/User/UpdateLanguage", new { UserId = userId, LanguageId = 3 }, PlayerKey).Message());
        var detail = Post("/user/User/UserDetail", new { UserId = userId }, PlayerKey).GetProperty("UserDetail");
        // Text yields strings, so the language id compares as "3".
        Assert.Equal(("Meera R", "9200000001", "3"), (detail.Text("userName"), detail.Text("mobileNo"), detail.Text("languageId")));
    }
}
