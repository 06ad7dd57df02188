/*
 * Drives the player match endpoints and checks the Match, MatchUser, MatchQuestion, Wallet and
 * User rows they leave through Db. xUnit builds a fresh MatchTests for each test, so every test
 * gets its own game, category, questions and two funded users from the fields and constructor, and
 * queries filtered by game.GameId see only that test's matches. Most tests go through Join, the
 * user SaveMatch call. Wallets reads back the game-play wallet rows tied to a match user, with
 * status 3 after saving and status 1 after StartMatch.
 */
using System.Text.Json;
using SongeetUtils.Models;
using Xunit;
using static AlvoDor.Tests.Api;
using static AlvoDor.Tests.PlayerAppTests;

namespace AlvoDor.Tests;

// A game for two players, entry 10 of which bonus pays up to 3, in a category with three questions.
public class MatchTests
{
    readonly Game game = new() { GameId = Guid.NewGuid(), PlayerId = Guid.NewGuid(), GameName = "Duel", WaitingTime = TimeSpan.FromSeconds(30), NoOfQuestions = 2, EntryAmount = 10, BonusUsed = 3, Status = 1 };
    readonly Category category = new() { CategoryName = "Duel songs", LanguageId = 1, Status = 1 };
    readonly User first, second;

    public MatchTests()
    {
        // The tier seats two players, which is why the second join fills a match and turns its
        // status to 2.
        Seed(category, game, new Player { PlayerId = game.PlayerId, NoOfPlayers = 2, NoOfWinner = 1, Status = 1 });
        // The song is built after the category is seeded, and it reads category.CategoryId from
        // it.
        var song = new Song { SongId = Guid.NewGuid(), CategoryId = category.CategoryId, Status = 1 };
        // Three questions against NoOfQuestions = 2 let the first test check that a match takes
        // two of them, all from this category.
        Seed(song, new Question { SongId = song.SongId }, new Question { SongId = song.SongId }, new Question { SongId = song.SongId });
        // A random nine-digit number keeps this test's mobile numbers unlikely to clash with users
        // left by other tests.
        var number = Random.Shared.NextInt64(100000000, 999999999).ToString();
        // With bonus capped at 3 and only 4 in main, first reaches the entry of 10 only when its
        // winning wallet is included. Second pays all 10 from main.
        first = NewUser("1" + number, bonus: 5, main: 4, winning: 10);
        second = NewUser("2" + number, main: 20);
    }

    JsonElement Join(User user, bool winning = true)
    {
        // The main wallet is always offered, and winning toggles the winning wallet. The body is
        // sent encrypted with PlayerKey.
        return PostEncrypted("/user/Match/SaveMatch", new { game.GameId, category.CategoryId, MatchUser = new { user.UserId }, IsMainWallet = true, IsWinningWallet = winning }, PlayerKey);
    }

    static Match MatchOf(JsonElement reply)
    {
        return Db(db => db.Match.Single(x => x.MatchId == reply.GetProperty("MatchId").GetGuid()));
    }

    static (Guid, byte, decimal)[] Wallets(byte status)
    {
        // The join to MatchUser keeps only rows tied to a match user. Ordering by user and then
        // wallet type gives a fixed order to compare against. AsEnumerable moves the tuple
        // projection into memory.
        return Db(db => db.Wallet.Where(x => x.Status == status && x.Remarks == "Game Play").Join(db.MatchUser, w => w.MatchUserId, m => m.MatchUserId, (w, m) => w)
            .OrderBy(x => x.UserId).ThenBy(x => x.WalletType).AsEnumerable().Select(x => (x.UserId, x.WalletType, x.Amount)).ToArray());
    }

    [Fact]
    public void SaveMatchOpensAWaitingMatchAndTheSecondPlayerFillsIt()
    {
        // Main 9 alone is one short of 10. First without winning has 3 bonus and 4 main, which
        // makes only 7.
        Assert.Equal("Insufficient balance !!", Join(NewUser("3" + first.MobileNo, main: 9)).Message());
        Assert.Equal("Insufficient balance !!", Join(first, winning: false).Message());

        var opened = Join(first);
        // The opener gets a waiting match (status 1), and the joined list leaves out the caller.
        Assert.Equal((1, 0), (opened.GetProperty("MatchStatus").GetInt32(), opened.List("JoinedUserList").Length));
        var filled = Join(second, winning: false);
        Assert.Equal(opened.Text("MatchId"), filled.Text("MatchId"));
        Assert.Equal(2, filled.GetProperty("MatchStatus").GetInt32());
        // Second sees only first in the list, not itself.
        Assert.Equal(first.UserName, filled.List("JoinedUserList").Single().Text("userName"));

        var matchId = filled.GetProperty("MatchId").GetGuid();
        var questions = Db(db => db.MatchQuestion.Where(x => x.MatchId == matchId).Join(db.Question, m => m.QuestionId, q => q.QuestionId, (m, q) => q.SongId).ToList());
        Assert.Equal(2, questions.Count);
        Assert.All(questions, songId => Assert.Equal(category.CategoryId, Db(db => db.Song.Single(x => x.SongId == songId).CategoryId)));

        // Traced: first pays 3 from bonus (type 2, the cap), 4 from main (type 1) and the
        // remaining 3 from winning (type 3), which makes 10. Second pays 10 from main. OrderBy is
        // stable, so first's rows keep the type order 1, 2, 3 that Wallets returns.
        var expected = new[] { (first.UserId, (byte)1, 4m), (first.UserId, (byte)2, 3m), (first.UserId, (byte)3, 3m), (second.UserId, (byte)1, 10m) }.OrderBy(x => x.Item1).ToArray();
        Assert.Equal(expected, Wallets(3).Where(x => x.Item1 == first.UserId || x.Item1 == second.UserId));
    }

    [Fact]
    public void APlayerAlreadyInTheWaitingMatchOpensAnotherOne()
    {
        var opened = Join(first).Text("MatchId");
        // Joining again while waiting does not pair the user with itself. It opens a second
        // waiting match.
        var again = Join(first);
        Assert.NotEqual(opened, again.Text("MatchId"));
        Assert.Equal(1, again.GetProperty("MatchStatus").GetInt32());
    }

    [Fact]
    public void AWaitingMatchOlderThanTheSearchTimeIsClosedAndNotJoined()
    {
        // A waiting match created 61 seconds ago, which the next join must not take.
        var old = new Match { MatchId = Guid.NewGuid(), GameId = game.GameId, CreatedDateTime = DateTime.Now.AddSeconds(-61), StartDateTime = DateTime.Now, MatchStatus = 1 };
        Seed(old);
        var reply = Join(first);
        Assert.NotEqual(old.MatchId, reply.GetProperty("MatchId").GetGuid());
        // Status 5 is the same closed status that LeaveMatch sets below.
        Assert.Equal(5, Db(db => db.Match.Single(x => x.MatchId == old.MatchId).MatchStatus));
    }

    [Fact]
    public void StartMatchDebitsAFullMatchAndLeaveMatchClosesAWaitingOne()
    {
        var waiting = Join(first).Text("MatchId")!;
        // The body is the bare match id string. Starting a match that holds one of its two players
        // is refused.
        Assert.Equal("Invalid Details !!", PostEncrypted("/user/Match/StartMatch", waiting, PlayerKey).Message());
        Assert.Equal("Success", PostEncrypted("/user/Match/LeaveMatch", waiting, PlayerKey).Message());
        Assert.Equal(5, Db(db => db.Match.Single(x => x.MatchId == Guid.Parse(waiting)).MatchStatus));

        Join(first);
        var full = Join(second).Text("MatchId")!;
        Assert.Equal("Success", PostEncrypted("/user/Match/StartMatch", full, PlayerKey).Message());
        // Starting turns the four game-play rows, three for first and one for second, into status
        // 1.
        Assert.Equal(4, Wallets(1).Count(x => x.Item1 == first.UserId || x.Item1 == second.UserId));
        var users = Db(db => db.User.Where(x => x.UserId == first.UserId || x.UserId == second.UserId).ToDictionary(x => x.UserId));
        // Traced: bonus 5-3=2, main 4-4=0, winning 10-3=7. Only one entry was taken, so the left
        // waiting match charged nothing.
        Assert.Equal((2m, 0m, 7m), (users[first.UserId].BonusAmount, users[first.UserId].MainAmount, users[first.UserId].WinningAmount));
        Assert.Equal(10m, users[second.UserId].MainAmount);
    }

    [Fact]
    public void CompetitionSaveMatchJoinsTheWaitingMatchUntilItIsFull()
    {
        // This route takes the game inside Match and uses one flag for both the main and the
        // winning wallet.
        JsonElement Save(User user, bool wallets) => PostEncrypted("/api/Competition/SaveMatch", new { Match = new { game.GameId }, MatchUser = new { user.UserId }, IsMainWallet = wallets, IsWinningWallet = wallets }, PlayerKey);
        // Second has only main money, so with both flags false it has nothing to pay with.
        Assert.Equal("Insufficient balance !!", Save(second, false).Message());
        Assert.Equal("Success", Save(first, true).Message());
        Assert.Equal(1, Db(db => db.Match.Single(x => x.GameId == game.GameId).MatchStatus));
        Assert.Equal("Success", Save(second, true).Message());
        var match = Db(db => db.Match.Single(x => x.GameId == game.GameId));
        Assert.Equal(2, match.MatchStatus);
        Assert.Equal(2, Db(db => db.MatchUser.Count(x => x.MatchId == match.MatchId)));
        var users = Db(db => db.User.Where(x => x.UserId == first.UserId || x.UserId == second.UserId).ToDictionary(x => x.UserId));
        // Unlike the user route, the balances are already debited after the second save, with no
        // StartMatch call. The numbers are the same as above.
        Assert.Equal((2m, 0m, 7m, 10m), (users[first.UserId].BonusAmount, users[first.UserId].MainAmount, users[first.UserId].WinningAmount, users[second.UserId].MainAmount));

        // The match is full, so third's first save opens a new waiting match and its second save
        // opens another, which makes two with status 1.
        var third = NewUser("4" + first.MobileNo, main: 20);
        Save(third, true);
        Save(third, true);
        Assert.Equal(2, Db(db => db.Match.Count(x => x.GameId == game.GameId && x.MatchStatus == 1)));
    }
}
