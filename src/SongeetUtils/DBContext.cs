/*
 * EF Core context over PostgreSQL, used by both the program and the tests. Each DbSet maps one
 * entity of SongeetUtils.Models to a table named after the property, and each entity's
 * <TypeName>Id property becomes its key by convention.
 */
using Microsoft.EntityFrameworkCore;
using SongeetUtils.Models;

namespace SongeetUtils
{
    public class DBContext : DbContext
    {
        // DateTime.Now values (Kind Local) are stored as timestamp without time zone.
        static DBContext()
        {
            // The static constructor runs before the first context is built, so the switch is in
            // place before Npgsql first maps a DateTime.
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public DBContext(DbContextOptions<DBContext> options) : base(options)
        {
        }

        /// <summary>
        /// Rows that AppData.CheckAppKey matches; the tests seed one key per AppType.
        /// </summary>
        public DbSet<ApplicationKey> ApplicationKey { get; set; }
        public DbSet<Category> Category { get; set; }
        public DbSet<Company> Company { get; set; }
        public DbSet<Employee> Employee { get; set; }
        public DbSet<Game> Game { get; set; }
        public DbSet<Language> Language { get; set; }
        public DbSet<LoginLog> LoginLog { get; set; }
        public DbSet<Match> Match { get; set; }
        public DbSet<MatchQuestion> MatchQuestion { get; set; }
        public DbSet<MatchUser> MatchUser { get; set; }
        public DbSet<OfferType> OfferType { get; set; }
        public DbSet<OTP> OTP { get; set; }
        public DbSet<Player> Player { get; set; }
        public DbSet<Question> Question { get; set; }
        public DbSet<QuestionOption> QuestionOption { get; set; }
        public DbSet<Setting> Setting { get; set; }
        public DbSet<Song> Song { get; set; }
        public DbSet<Tournament> Tournament { get; set; }
        public DbSet<User> User { get; set; }
        public DbSet<Wallet> Wallet { get; set; }
    }
}
