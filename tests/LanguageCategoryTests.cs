/*
 * Tests of the language and category endpoints through Api. They cover a language's save, filtered
 * list, update and delete, and the refusal of a key from the wrong app. They also cover a category
 * whose base64 thumbnail becomes a served file and whose list entry carries its language's name,
 * and the reply to deleting an unknown category.
 */
using SongeetUtils;
using Xunit;
using static AlvoDor.Tests.Api;

namespace AlvoDor.Tests;

public class LanguageCategoryTests
{
    [Fact]
    public void LanguageIsSavedListedUpdatedAndDeleted()
    {
        Assert.Equal("Success", Post("/api/Language/SaveLanguage", new { LanguageName = "Tamil", Status = 1 }).Message());
        int id = Db(db => db.Language.Single(x => x.LanguageName == "Tamil").LanguageId);

        Assert.Equal("Success", Post("/api/Language/SaveLanguage", new { LanguageId = id, LanguageName = "Tamil2", Status = 2 }).Message());
        var listed = Post("/api/Language/LanguageList", new { LanguageId = id }).GetProperty("LanguageList").EnumerateArray().Single();
        Assert.Equal("Tamil2", listed.GetProperty("languageName").GetString());
        // Status comes back as a JSON number.
        Assert.Equal(2, listed.GetProperty("status").GetInt32());

        Assert.Equal("Success", Post("/api/Language/DeleteLanguage", new { LanguageId = id }).Message());
        Assert.Empty(Post("/api/Language/LanguageList", new { LanguageId = id }).GetProperty("LanguageList").EnumerateArray());
    }

    [Fact]
    public void WrongAppKeyGetsTheMessageAndNoList()
    {
        // The user app's key sent to an admin list.
        var reply = Post("/api/Language/LanguageList", new { }, PlayerKey);
        Assert.Equal(ConstantData.invalidAppKey, reply.Message());
        // The refused call carries only the message, with no list property.
        Assert.False(reply.TryGetProperty("LanguageList", out _));
    }

    [Fact]
    public void CategoryThumbnailLandsAsAFileAndTheListJoinsTheLanguage()
    {
        // The language is saved first, so the category's list entry has a language name to join.
        Post("/api/Language/SaveLanguage", new { LanguageName = "Marathi", Status = 1 });
        int languageId = Db(db => db.Language.Single(x => x.LanguageName == "Marathi").LanguageId);
        var thumbnail = Convert.ToBase64String("thumbnail bytes"u8.ToArray());
        Assert.Equal("Success", Post("/api/Category/SaveCategory", new { CategoryName = "Lavani", LanguageId = languageId, Status = 1, Thumbnail = thumbnail }).Message());

        var category = Post("/api/Category/CategoryList", new { }).GetProperty("CategoryList").EnumerateArray()
            .Single(x => x.GetProperty("categoryName").GetString() == "Lavani");
        Assert.Equal("Marathi", category.GetProperty("languageName").GetString());
        var path = category.GetProperty("thumbnail").GetString()!;
        // The name ends in .jpg even though the bytes are plain text.
        Assert.EndsWith(".jpg", path);
        Assert.Equal("thumbnail bytes", Client.GetStringAsync(path).Result);
    }

    [Fact]
    public void DeletingAnUnknownCategoryAnswersTheErrorText()
    {
        // The reply message is the LINQ text for a query that found no row, as thrown by First or
        // Single.
        Assert.Equal("Sequence contains no elements", Post("/api/Category/DeleteCategory", new { CategoryId = 999999 }).Message());
    }
}
