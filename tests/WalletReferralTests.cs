/*
 * Checks the referral and add-money endpoints through the balances and Wallet rows they leave.
 * Users come from NewUser, whose referral code is REF plus the mobile number, and the referral
 * test seeds a Setting with ReferToBonus 10 that the credited bonus is compared against.
 */
using SongeetUtils;
using SongeetUtils.Models;
using Xunit;
using static AlvoDor.Tests.Api;
using static AlvoDor.Tests.PlayerAppTests;

namespace AlvoDor.Tests;

public class WalletReferralTests
{
    [Fact]
    public void ReferralBonusIsPaidOnceAndOnlyForAnotherUsersCode()
    {
        User referrer = NewUser("9300000001"), user = NewUser("9300000002");
        object Apply(string? code) => Post("/user/User/ApplyReferralCode", new { user.UserId, ReferalCode = code }, PlayerKey).Message();
        Seed(new Setting { ReferToBonus = 10 });
        // Both a code no user holds and the user's own code are refused.
        Assert.Equal("Invalid Referal Code!!", Apply("REF0"));
        Assert.Equal("Invalid Referal Code!!", Apply(user.ReferalCode));

        Assert.Equal("Success", Apply(referrer.ReferalCode));
        // A second application of a valid code is refused once a referrer is recorded.
        Assert.Equal("Referal is already applied.", Apply(referrer.ReferalCode));
        var saved = Db(db => db.User.Single(x => x.UserId == user.UserId));
        Assert.Equal((10m, referrer.UserId), (saved.BonusAmount, saved.ReferByUserId));
        // The bonus credit is stored as a type 2 wallet row that carries the referrer's id.
        Assert.Equal(referrer.UserId, Db(db => db.Wallet.Single(x => x.UserId == user.UserId && x.WalletType == 2).ReferByUserId));
    }

    [Fact]
    public void AddedAmountsGoToTheMainWallet()
    {
        var user = NewUser("9400000001", bonus: 4, winning: 6);
        Assert.Equal("Success", Post("/user/Wallet/AddAmount", new { user.UserId, Amount = 50, PaymentType = 1 }, PlayerKey).Message());
        // 50 + 25.5 = 75.5 lands in main, while bonus 4 and winning 6 stay as seeded. Each top-up
        // adds one type 1 row with status 1.
        Post("/user/Wallet/AddAmount", new { user.UserId, Amount = 25.5, PaymentType = 1 }, PlayerKey);
        var amounts = PostEncrypted("/user/Wallet/WalletAmounts", new { user.UserId }, PlayerKey).GetProperty("WalletAmounts");
        Assert.Equal(("75.5", "4", "6"), (amounts.Text("mainAmount"), amounts.Text("bonusAmount"), amounts.Text("winningAmount")));
        Assert.Equal(2, Db(db => db.Wallet.Count(x => x.UserId == user.UserId && x.WalletType == 1 && x.Status == 1)));

        var unknown = Guid.NewGuid();
        // For an unknown user, the reply carries the empty-sequence exception message and no
        // wallet row is written.
        Assert.Equal("Sequence contains no elements", Post("/user/Wallet/AddAmount", new { UserId = unknown, Amount = 5 }, PlayerKey).Message());
        Assert.False(Db(db => db.Wallet.Any(x => x.UserId == unknown)));
        // The same player endpoint called with AdminKey answers with ConstantData.invalidAppKey.
        Assert.Equal(ConstantData.invalidAppKey, Post("/user/Wallet/AddAmount", new { user.UserId, Amount = 5 }, AdminKey).Message());
    }
}
