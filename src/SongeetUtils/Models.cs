/*
 * Entity classes that DBContext maps to tables, one per DbSet. Rows refer to each other only
 * through id values such as Song.CategoryId or Game.PlayerId. With no navigation properties EF
 * creates no foreign keys, so the database does not check that such an id matches a row. Byte
 * Status fields hold small codes; the tests use 1 and 2 and expect lists to filter on them.
 */
namespace SongeetUtils.Models
{
    /// <summary>
    /// AppType holds an AppType enum value: 1 for the admin app, 2 for the user app.
    /// </summary>
    public class ApplicationKey
    {
        public int ApplicationKeyId { get; set; }
        public byte AppType { get; set; }
        public string? AppKey { get; set; }
    }

    public class Category
    {
        public int CategoryId { get; set; }
        public string? CategoryName { get; set; }
        /// <summary>
        /// After base64 is sent, the tests get back a served file path ending in .jpg.
        /// </summary>
        public string? Thumbnail { get; set; }
        /// <summary>
        /// The category list in the tests carries the matching Language's name.
        /// </summary>
        public int LanguageId { get; set; }
        public byte Status { get; set; }
    }

    public class Company
    {
        public int CompanyId { get; set; }
        public string? CompanyName { get; set; }
        public string? ShortName { get; set; }
        public string? CompanyAddress { get; set; }
        public string? CityName { get; set; }
        public string? DistrictName { get; set; }
        public string? StateName { get; set; }
        public string? PinCode { get; set; }
        public string? Email { get; set; }
        public string? MobileNo { get; set; }
        public string? AlternateNo { get; set; }
        public string? Website { get; set; }
        /// <summary>
        /// Both hold served file paths. The tests send base64 and get paths back. On update,
        /// sending a stored path, or leaving the field out, keeps the file.
        /// </summary>
        public string? LogoPNG { get; set; }
        public string? Logo { get; set; }
        public byte Status { get; set; }
    }

    public class Employee
    {
        public int EmployeeId { get; set; }
        public string? EmployeeName { get; set; }
        /// <summary>
        /// A login name compared at employee login, unrelated to User.UserId.
        /// </summary>
        public string? UserId { get; set; }
        /// <summary>
        /// Crypto.Encrypt of the password with Crypto.GetLoginKey(), in base64; key and IV are
        /// fixed, so equal passwords give equal stored values.
        /// </summary>
        public string? LoginPassword { get; set; }
        public string? FullAddress { get; set; }
        public string? EmployeeCode { get; set; }
        public string? MobileNo { get; set; }
        public string? AlternateNo { get; set; }
        public string? Email { get; set; }
        public string? EmployeePhoto { get; set; }
        public byte EmployeeType { get; set; }
        /// <summary>
        /// In the tests only 1 lets an employee log in; 2 is refused and logged with LoginResult 3.
        /// </summary>
        public byte Status { get; set; }
    }

    public class Game
    {
        public Guid GameId { get; set; }
        /// <summary>
        /// Id of the Player tier; the game list in the tests carries that tier's NoOfPlayers.
        /// </summary>
        public Guid PlayerId { get; set; }
        public string? GameName { get; set; }
        public int GameNo { get; set; }
        /// <summary>
        /// Stored as an interval; its JSON form in the tests is "00:00:45".
        /// </summary>
        public TimeSpan WaitingTime { get; set; }
        public int NoOfQuestions { get; set; }
        public decimal EntryAmount { get; set; }
        public decimal BonusUsed { get; set; }
        public decimal PriceAmount { get; set; }
        public byte Status { get; set; }
    }

    public class Language
    {
        public int LanguageId { get; set; }
        public string? LanguageName { get; set; }
        public byte Status { get; set; }
    }

    public class LoginLog
    {
        public int LoginLogId { get; set; }
        public string? IPAddress { get; set; }
        public string? LoginDevice { get; set; }
        public string? ReferrerUrl { get; set; }
        public string? ClientBrowser { get; set; }
        public string? UserId { get; set; }
        /// <summary>
        /// The tests expect this to stay null for every logged attempt.
        /// </summary>
        public string? Password { get; set; }
        public DateTime LoginTime { get; set; }
        public DateTime LastUpdatedOn { get; set; }
        /// <summary>
        /// Codes the tests expect: 5 signed in, 4 wrong password, 2 unknown user id, 3 employee not
        /// active.
        /// </summary>
        public byte LoginResult { get; set; }
    }

    /// <summary>
    /// One instance of a Game; MatchQuestion and MatchUser rows point back to it by MatchId.
    /// </summary>
    public class Match
    {
        public Guid MatchId { get; set; }
        public Guid GameId { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public DateTime StartDateTime { get; set; }
        public TimeSpan WaitingTime { get; set; }
        public byte MatchStatus { get; set; }
    }

    public class MatchQuestion
    {
        public Guid MatchQuestionId { get; set; }
        public Guid MatchId { get; set; }
        public int QuestionId { get; set; }
    }

    public class MatchUser
    {
        public Guid MatchUserId { get; set; }
        public Guid MatchId { get; set; }
        public Guid UserId { get; set; }
        public DateTime EntryDateTime { get; set; }
        public bool IsMainWallet { get; set; }
        public bool IsWinningWallet { get; set; }
    }

    public class OfferType
    {
        public int OfferTypeId { get; set; }
        public string? OfferTypeName { get; set; }
        public byte Status { get; set; }
    }

    public class OTP
    {
        public int OTPId { get; set; }
        public string? MobileNo { get; set; }
        public string? OneTimePassword { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public bool IsActive { get; set; }
    }

    /// <summary>
    /// A tier giving the number of players and of winners; the tests create one, then update its
    /// NoOfWinner by PlayerId.
    /// </summary>
    public class Player
    {
        public Guid PlayerId { get; set; }
        public int NoOfPlayers { get; set; }
        public int NoOfWinner { get; set; }
        public byte Status { get; set; }
    }

    public class Question
    {
        public int QuestionId { get; set; }
        /// <summary>
        /// Not checked against Song: the tests save a question for a SongId that has no Song row.
        /// </summary>
        public Guid SongId { get; set; }
        public int LanguageId { get; set; }
        public string? QuestionDescription { get; set; }
        public int Duration { get; set; }
        public byte Status { get; set; }
    }

    public class QuestionOption
    {
        /// <summary>
        /// In a question save, id 0 adds an option and a known id updates one. An unknown id fails
        /// the whole save, and options left out are removed, as the tests show.
        /// </summary>
        public int QuestionOptionId { get; set; }
        public int QuestionId { get; set; }
        public string? OptionDetail { get; set; }
        public bool IsTrue { get; set; }
    }

    public class Setting
    {
        public int SettingId { get; set; }
        public decimal? ReferToBonus { get; set; }
    }

    public class Song
    {
        public Guid SongId { get; set; }
        public string? SongName { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// SongFile and SongThumbnail hold served file paths; in the tests an update without files
        /// keeps them.
        /// </summary>
        public string? SongFile { get; set; }
        public string? SongThumbnail { get; set; }
        public byte Status { get; set; }
    }

    public class Tournament
    {
        public Guid TournamentId { get; set; }
        public string? TournamentName { get; set; }
        public string? Thumbnail { get; set; }
        public int CategoryId { get; set; }
        public decimal PriceAmount { get; set; }
        public decimal EntryAmount { get; set; }
        public int MaxUsers { get; set; }
        /// <summary>
        /// Time of day as an interval; its JSON form in the tests is "18:30:00".
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public byte Status { get; set; }
    }

    public class User
    {
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public string? MobileNo { get; set; }
        public string? Email { get; set; }
        public string? UserPhoto { get; set; }
        public string? ReferalCode { get; set; }
        public DateTime? DOB { get; set; }
        public DateTime JoinDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        /// <summary>
        /// AppData.CheckUser refuses any value other than DataStatus.Active (1).
        /// </summary>
        public byte UserStatus { get; set; }
        public int? LanguageId { get; set; }
        public Guid? ReferByUserId { get; set; }
        /// <summary>
        /// CheckUser returns all three balances in its detailed form.
        /// </summary>
        public decimal BonusAmount { get; set; }
        public decimal MainAmount { get; set; }
        public decimal WinningAmount { get; set; }
    }

    public class Wallet
    {
        public Guid WalletId { get; set; }
        public Guid UserId { get; set; }
        public byte WalletType { get; set; }
        public byte PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string? Remarks { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public Guid? MatchUserId { get; set; }
        public Guid? ReferByUserId { get; set; }
        public byte Status { get; set; }
    }
}
