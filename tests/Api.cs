/*
 * Starts the program once per run in a WebApplicationFactory pointed at a test database, dropped
 * and recreated with one key per app type. It also holds helpers the tests share: database work in
 * a fresh scope, row seeding, plain and encrypted posts, and readers for JSON replies. The
 * assembly attribute runs tests one at a time, since all of them share this database.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using SongeetUtils;
using SongeetUtils.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlvoDor.Tests;

// The real program on its own database, made fresh for the run, called over HTTP as the apps do.
public static class Api
{
    public const string AdminKey = "test-admin-key", PlayerKey = "test-player-key";
    public static readonly string Empty = ConstantData.DefaultGuid;
    /// <summary>
    /// Field initializers run in order, so factory exists before Client is made from it.
    /// </summary>
    static readonly WebApplicationFactory<Program> factory = Start();
    public static readonly HttpClient Client = factory.CreateClient();

    static WebApplicationFactory<Program> Start()
    {
        // Set before the host reads its configuration; the double underscore stands for the colon
        // in ConnectionStrings:DBContext.
        Environment.SetEnvironmentVariable("ConnectionStrings__DBContext", "Host=localhost;Username=postgres;Password=postgres;Database=songeet_test");
        var started = new WebApplicationFactory<Program>();
        using var scope = started.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DBContext>();
        // Reading Services already ran Program, whose EnsureCreated kept any old schema; dropping
        // and recreating clears rows from earlier runs.
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
        db.ApplicationKey.AddRange(new ApplicationKey { AppType = (byte)AppType.AdminApp, AppKey = AdminKey }, new ApplicationKey { AppType = (byte)AppType.UserApp, AppKey = PlayerKey });
        db.SaveChanges();
        return started;
    }

    public static T Db<T>(Func<DBContext, T> work)
    {
        // A new scope gives a new context per call, so no tracked rows carry over between calls.
        using var scope = factory.Services.CreateScope();
        return work(scope.ServiceProvider.GetRequiredService<DBContext>());
    }

    public static int Seed(params object[] rows)
    {
        // SaveChanges writes the generated keys into the passed objects and returns the number of
        // rows written.
        return Db(db => { db.AddRange(rows); return db.SaveChanges(); });
    }

    public static JsonElement Post(string path, object? body, string key = AdminKey)
    {
        // HttpContent, such as a multipart form, is sent as it is; any other body goes as JSON.
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = body as HttpContent ?? JsonContent.Create(body) };
        request.Headers.Add("AppKey", key);
        var response = Client.SendAsync(request).Result;
        // The status code is not checked, so error replies are read the same way and must be JSON.
        return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
    }

    // The `request` field: the JSON (or plain text) encrypted as the apps do.
    public static string Encrypt(object value)
    {
        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes(CryptoJs.key);
        // Strings are encrypted as they are, so an id goes without JSON quotes.
        var text = value as string ?? JsonSerializer.Serialize(value);
        // Same key, IV, CBC mode and default PKCS7 padding as CryptoJs.Decrypt.
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), Encoding.UTF8.GetBytes(CryptoJs.iv)));
    }

    public static JsonElement PostEncrypted(string path, object value, string key = AdminKey)
    {
        return Post(path, new { request = Encrypt(value) }, key);
    }

    public static string Message(this JsonElement reply)
    {
        return reply.GetProperty("Message").GetString()!;
    }

    public static JsonElement[] List(this JsonElement reply, string name)
    {
        return reply.GetProperty(name).EnumerateArray().ToArray();
    }

    public static string? Text(this JsonElement reply, string name)
    {
        return reply.GetProperty(name).ToString();
    }
}
