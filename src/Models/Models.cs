/*
 * Request bodies the AlvoDor controllers bind: login and password change with the app key in the
 * body, a question with its options, song files from a multipart form, and one player's match
 * entry with its wallet flags.
 */
using SongeetUtils.Models;

namespace AlvoDor.Models
{
    // The encrypted body of the apps' encrypted calls.
    public class RequestModel
    {
        /// <summary>
        /// Base64 cipher text of the real body, which is JSON or plain text such as an id; it is
        /// what Api.Encrypt in the tests builds.
        /// </summary>
        public string request { get; set; }
    }

    public class LoginModel
    {
        public string? AppKey { get; set; }
        public string? UserId { get; set; }
        public string? Password { get; set; }
        public LoginLog LoginLog { get; set; }
    }

    public class ChangePasswordModel
    {
        public string? AppKey { get; set; }
        public int EmployeeId { get; set; }
        public string? CurrentPassword { get; set; }
        public string? NewPassword { get; set; }
    }

    public class SaveQuestionModel
    {
        public Question Question { get; set; }
        public List<QuestionOption> QuestionOptionList { get; set; }
    }

    public class SaveSongModel
    {
        /// <summary>
        /// Null when the form lacks that part; the tests expect an update without files to keep the
        /// stored paths.
        /// </summary>
        public IFormFile? SongFile { get; set; }
        public IFormFile? SongThumbnail { get; set; }
    }

    public class SaveMatchModel
    {
        public Guid GameId { get; set; }
        public int CategoryId { get; set; }
        public MatchUser MatchUser { get; set; }
        public bool IsMainWallet { get; set; }
        public bool IsWinningWallet { get; set; }
    }
}
