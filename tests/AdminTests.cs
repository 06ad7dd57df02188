/*
 * End-to-end tests of the admin endpoints, run through Api against the shared test database. Each
 * saves a row, reads back its generated id from the database or a list, then updates it, lists it
 * with filters and deletes it. Rows from other tests stay in the database during the run, so each
 * test finds its own rows by a unique name or value. Uploads are checked by fetching the returned
 * path from the static files and comparing it with the text that was sent.
 */
using SongeetUtils;
using SongeetUtils.Models;
using Xunit;
using static AlvoDor.Tests.Api;

namespace AlvoDor.Tests;

public class AdminTests
{
    /// <summary>
    /// Known text as base64, so a fetched file can be compared with "logo bytes".
    /// </summary>
    static readonly string Base64 = Convert.ToBase64String("logo bytes"u8.ToArray());

    [Fact]
    public void CompanyLogosBecomeFilesAndAnUnchangedValueKeepsThem()
    {
        Assert.Equal("Success", Post("/api/Company/SaveCompany", new { CompanyName = "Acme", Status = 1, Logo = Base64, LogoPNG = Base64 }).Message());
        int id = Db(db => db.Company.Single(x => x.CompanyName == "Acme").CompanyId);
        var saved = Post("/api/Company/CompanyList", new { CompanyId = id }).List("CompanyList").Single();
        string logo = saved.Text("logo")!, png = saved.Text("logoPNG")!;
        // The stored name ends in .jpg whatever the sent bytes are.
        Assert.EndsWith(".jpg", logo);
        // The PNG path is fetched from the static files and holds exactly the sent bytes.
        Assert.Equal("logo bytes", Client.GetStringAsync(png).Result);

        // The update sends the stored Logo path back and no LogoPNG; the assertions below expect
        // both files kept.
        Post("/api/Company/SaveCompany", new { CompanyId = id, CompanyName = "Acme Ltd", Status = 2, Logo = logo });
        // The row now has Status 2, so a filter on 1 finds nothing.
        Assert.Empty(Post("/api/Company/CompanyList", new { CompanyId = id, Status = 1 }).List("CompanyList"));
        var updated = Post("/api/Company/CompanyList", new { CompanyId = id }).List("CompanyList").Single();
        Assert.Equal(("Acme Ltd", logo, png), (updated.Text("companyName"), updated.Text("logo"), updated.Text("logoPNG")));

        Assert.Equal("Success", Post("/api/Company/DeleteCompany", new { CompanyId = id }).Message());
        Assert.Empty(Post("/api/Company/CompanyList", new { CompanyId = id }).List("CompanyList"));
    }

    [Fact]
    public void OfferTypeIsSavedListedAndDeleted()
    {
        Assert.Equal("Success", Post("/api/OfferType/SaveOfferType", new { OfferTypeName = "Cashback", Status = 1 }).Message());
        // Single with a name test, since other tests may have left offer types behind.
        var listed = Post("/api/OfferType/OfferTypeList", new { }).List("OfferTypeList").Single(x => x.Text("offerTypeName") == "Cashback");
        int id = listed.GetProperty("offerTypeId").GetInt32();
        Assert.Equal("Success", Post("/api/OfferType/DeleteOfferType", new { OfferTypeId = id }).Message());
        Assert.Empty(Post("/api/OfferType/OfferTypeList", new { OfferTypeId = id }).List("OfferTypeList"));
    }

    [Fact]
    public void EmployeeIsSavedListedAndDeleted()
    {
        Assert.Equal("Success", Post("/api/Employee/SaveEmployee", new { EmployeeName = "Ravi", Status = 1 }).Message());
        // The generated id is read from the database by the unique name.
        int id = Db(db => db.Employee.Single(x => x.EmployeeName == "Ravi").EmployeeId);
        Post("/api/Employee/SaveEmployee", new { EmployeeId = id, EmployeeName = "Ravi K", Status = 2 });
        Assert.Equal("Ravi K", Post("/api/Employee/GetEmployeeList", new { EmployeeId = id, Status = 2 }).List("EmployeeList").Single().Text("employeeName"));
        Assert.Equal("Success", Post("/api/Employee/DeleteEmployee", new { EmployeeId = id }).Message());
        Assert.Empty(Post("/api/Employee/GetEmployeeList", new { EmployeeId = id }).List("EmployeeList"));
    }

    /// <summary>
    /// Sends the app key in the body with an empty AppKey header, then reads the newest LoginLog
    /// row for that user id; with no row, FirstOrDefault gives 0.
    /// </summary>
    static LoginTry Login(string userId, string password)
    {
        var reply = Post("/api/Employee/EmployeeLogin", new { AppKey = AdminKey, UserId = userId, Password = password, LoginLog = new { IPAddress = "127.0.0.1" } }, "");
        byte result = Db(db => db.LoginLog.Where(x => x.UserId == userId).OrderByDescending(x => x.LoginLogId).Select(x => x.LoginResult).FirstOrDefault());
        return new LoginTry(reply, result);
    }

    record LoginTry(System.Text.Json.JsonElement Reply, byte LoggedResult);

    [Fact]
    public void EmployeeLoginLogsEachRefusalAndChangePasswordNeedsTheCurrentOne()
    {
        var key = Crypto.GetLoginKey();
        // Stores the password the way the server compares it: Crypto.Encrypt with the login key.
        var active = new Employee { EmployeeName = "Asha", UserId = "asha", LoginPassword = Crypto.Encrypt("first", key), EmployeeType = 1, Status = 1 };
        // Seed fills active.EmployeeId from the database; the second employee has Status 2, so it
        // is refused as inactive.
        Seed(active, new Employee { EmployeeName = "Old", UserId = "old", LoginPassword = Crypto.Encrypt("first", key), Status = 2 });

        var signedIn = Login("asha", "first");
        // A successful login returns the employee in UserDetail and logs 5.
        Assert.Equal(("Asha", 5), (signedIn.Reply.GetProperty("UserDetail").Text("employeeName"), signedIn.LoggedResult));
        // Every refusal shares one message, so only the logged code tells a wrong password from an
        // unknown or inactive user.
        foreach (var (userId, password, result) in new[] { ("asha", "wrong", 4), ("nobody", "first", 2), ("old", "first", 3) })
        {
            var refused = Login(userId, password);
            Assert.Equal("Invalid User Id or Password", refused.Reply.Message());
            Assert.Equal(result, refused.LoggedResult);
        }

        // Builds a change request for the seeded employee; the new password is always "second".
        object Change(string current) => new { AppKey = AdminKey, active.EmployeeId, CurrentPassword = current, NewPassword = "second" };
        Assert.Equal("Invalid Current password!!", Post("/api/Employee/ChangePassword", Change("wrong"), "").Message());
        Assert.Equal("Success", Post("/api/Employee/ChangePassword", Change("first"), "").Message());
        // After the change, the new password signs in and the old one is refused.
        Assert.Equal("Success", Login("asha", "second").Reply.Message());
        Assert.Equal("Invalid User Id or Password", Login("asha", "first").Reply.Message());
        // No login attempt in the whole run may have stored a password in the log.
        Assert.False(Db(db => db.LoginLog.Any(x => x.Password != null)));
    }

    [Fact]
    public void PlayerTierIsCreatedUpdatedAndDeletedThroughEncryptedRequests()
    {
        // The first save creates the tier; no other test uses 97 players, so the new id can be
        // found by that value.
        Assert.Equal("Success", PostEncrypted("/api/Player/savePlayer", new { PlayerId = Empty, NoOfPlayers = 97, NoOfWinner = 1, Status = 1 }).Message());
        var id = Db(db => db.Player.Single(x => x.NoOfPlayers == 97).PlayerId);
        PostEncrypted("/api/Player/savePlayer", new { PlayerId = id, NoOfPlayers = 97, NoOfWinner = 3, Status = 1 });
        var listed = PostEncrypted("/api/Player/PlayerList", new { }).List("PlayerList").Single(x => x.Text("playerId") == id.ToString());
        Assert.Equal(3, listed.GetProperty("noOfWinner").GetInt32());

        // The delete body is the bare id text, encrypted without JSON quotes.
        Assert.Equal("Success", PostEncrypted("/api/Player/deletePlayer", id.ToString()).Message());
        Assert.False(Db(db => db.Player.Any(x => x.PlayerId == id)));
    }

    [Fact]
    public void GameIsCreatedListedWithItsTierUpdatedAndDeleted()
    {
        var tier = new Player { PlayerId = Guid.NewGuid(), NoOfPlayers = 4, NoOfWinner = 2, Status = 1 };
        Seed(tier);
        // WaitingTime goes out as "00:00:45" text and comes back from the list in the same form.
        object Game(Guid id, string name) => new { GameId = id, tier.PlayerId, GameName = name, GameNo = 3, WaitingTime = "00:00:45", NoOfQuestions = 5, EntryAmount = 20, BonusUsed = 5, PriceAmount = 70, Status = 1 };
        Assert.Equal("Success", PostEncrypted("/api/Game/saveGame", Game(Guid.Empty, "Quartet")).Message());
        var id = Db(db => db.Game.Single(x => x.GameName == "Quartet").GameId);
        PostEncrypted("/api/Game/saveGame", Game(id, "Quartet 2"));

        var listed = PostEncrypted("/api/Game/GameList", new { }).List("GameList").Single(x => x.Text("gameId") == id.ToString());
        // noOfPlayers 4 comes from the seeded tier, so the game list joins Game to Player.
        Assert.Equal(("Quartet 2", 4, "00:00:45"), (listed.Text("gameName"), listed.GetProperty("noOfPlayers").GetInt32(), listed.Text("waitingTime")));

        Assert.Equal("Success", PostEncrypted("/api/Game/deleteGame", id.ToString()).Message());
        Assert.False(Db(db => db.Game.Any(x => x.GameId == id)));
    }

    /// <summary>
    /// Multipart form: the encrypted song JSON as the request field, plus one part per file named
    /// after its model property and given an .mp3 file name.
    /// </summary>
    static System.Text.Json.JsonElement SaveSong(object song, params (string Name, string Text)[] files)
    {
        var form = new MultipartFormDataContent { { new StringContent(Encrypt(song)), "request" } };
        foreach (var file in files)
            form.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(file.Text)), file.Name, file.Name + ".mp3");
        return Post("/api/Song/saveSong", form);
    }

    [Fact]
    public void SongFilesAreWrittenAndKeptByAnUpdateWithoutFiles()
    {
        Assert.Equal("Success", SaveSong(new { SongId = Empty, SongName = "Raga", CategoryId = 1, Status = 1 }, ("SongFile", "tune"), ("SongThumbnail", "cover")).Message());
        var song = Db(db => db.Song.Single(x => x.SongName == "Raga"));
        // The stored paths are served by the static files with the sent content.
        Assert.Equal("tune", Client.GetStringAsync(song.SongFile).Result);
        Assert.Equal("cover", Client.GetStringAsync(song.SongThumbnail).Result);

        // No file parts are sent: the name and category change while both paths stay.
        Assert.Equal("Success", SaveSong(new { song.SongId, SongName = "Raga 2", CategoryId = 2, Status = 1 }).Message());
        var updated = Db(db => db.Song.Single(x => x.SongId == song.SongId));
        Assert.Equal(("Raga 2", 2, song.SongFile, song.SongThumbnail), (updated.SongName, updated.CategoryId, updated.SongFile, updated.SongThumbnail));

        Assert.Equal("Success", PostEncrypted("/api/Song/deleteSong", song.SongId.ToString()).Message());
        Assert.False(Db(db => db.Song.Any(x => x.SongId == song.SongId)));
    }

    [Fact]
    public void QuestionOptionsAreUpdatedAndRemovedInOneTransaction()
    {
        var songId = Guid.NewGuid();
        // A new question with two new options, A true and B false.
        PostEncrypted("/api/Question/saveQuestion", new { Question = new { SongId = songId, LanguageId = 1, QuestionDescription = "Who sang it?", Duration = 15, Status = 1 }, QuestionOptionList = new[] { new { OptionDetail = "A", IsTrue = true }, new { OptionDetail = "B", IsTrue = false } } });
        var question = Db(db => db.Question.Single(x => x.SongId == songId));
        var options = Db(db => db.QuestionOption.Where(x => x.QuestionId == question.QuestionId).OrderBy(x => x.QuestionOptionId).ToList());
        Assert.Equal(2, options.Count);

        // Keeps the first option by id with new values, adds C with id 0 and leaves B out.
        object Save(string text, int optionId) => new { Question = new { question.QuestionId, SongId = songId, LanguageId = 1, QuestionDescription = text, Duration = 20, Status = 1 }, QuestionOptionList = new[] { new { QuestionOptionId = optionId, OptionDetail = "A2", IsTrue = false }, new { QuestionOptionId = 0, OptionDetail = "C", IsTrue = true } } };
        Assert.Equal("Success", PostEncrypted("/api/Question/saveQuestion", Save("Who composed it?", options[0].QuestionOptionId)).Message());
        var saved = Db(db => db.QuestionOption.Where(x => x.QuestionId == question.QuestionId).OrderBy(x => x.QuestionOptionId).Select(x => x.OptionDetail + x.IsTrue).ToList());
        // B is gone, A became A2 and false, and C was added as true; IsTrue is concatenated as
        // lowercase text.
        Assert.Equal(new[] { "A2false", "Ctrue" }, saved);

        // An unknown option id fails after the question was written: nothing of the call stays.
        Assert.Equal("Sequence contains no elements", PostEncrypted("/api/Question/saveQuestion", Save("Lost edit", 999999)).Message());
        Assert.Equal("Who composed it?", Db(db => db.Question.Single(x => x.QuestionId == question.QuestionId).QuestionDescription));
        // Still A2 and C from the previous save.
        Assert.Equal(2, Db(db => db.QuestionOption.Count(x => x.QuestionId == question.QuestionId)));

        Assert.Equal("Success", PostEncrypted("/api/Question/deleteQuestion", question.QuestionId.ToString()).Message());
        Assert.False(Db(db => db.Question.Any(x => x.QuestionId == question.QuestionId)));
    }

    [Fact]
    public void TournamentIsSavedWithAThumbnailListedWithItsCategoryAndDeleted()
    {
        var category = new Category { CategoryName = "Ghazal", LanguageId = 1, Status = 1 };
        // Seed sets category.CategoryId, which the tournament then refers to.
        Seed(category);
        object Tournament(Guid id, string name) => new { TournamentId = id, TournamentName = name, category.CategoryId, PriceAmount = 100, EntryAmount = 10, MaxUsers = 50, StartTime = "18:30:00", Status = 1, Thumbnail = Base64 };
        Assert.Equal("Success", Post("/api/Tournament/SaveTournament", Tournament(Guid.Empty, "Evening Cup")).Message());
        var id = Db(db => db.Tournament.Single(x => x.TournamentName == "Evening Cup").TournamentId);
        Post("/api/Tournament/SaveTournament", Tournament(id, "Evening Cup 2"));

        // The list is called with the user app's key and carries the category name from the join.
        var listed = Post("/api/Tournament/TournamentList", new { TournamentId = id }, PlayerKey).List("TournamentList").Single();
        Assert.Equal(("Evening Cup 2", "Ghazal", "18:30:00"), (listed.Text("tournamentName"), listed.Text("categoryName"), listed.Text("startTime")));
        // The base64 thumbnail became a served file holding the sent bytes.
        Assert.Equal("logo bytes", Client.GetStringAsync(listed.Text("thumbnail")).Result);

        Assert.Equal("Success", Post("/api/Tournament/DeleteTournament", new { TournamentId = id }).Message());
        Assert.False(Db(db => db.Tournament.Any(x => x.TournamentId == id)));
    }
}
