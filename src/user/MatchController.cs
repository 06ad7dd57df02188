/*
 * Handles a user's part in a match through three POST endpoints. Each endpoint first checks the
 * AppKey header and decrypts the request body before it touches the database. SaveMatch checks
 * that the user's bonus, main and winning balances can cover the game's entry amount. It then
 * seats the user in an open (status 1) match for the game, or creates one. When the player count
 * is reached it marks the match status 2, assigns shuffled category questions and records Wallet
 * rows with Status 3. StartMatch settles those rows against user balances, and LeaveMatch moves a
 * status 1 match to status 5.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Models;
using System.Dynamic;
using System.Linq;

namespace AlvoDor.Controllers.user
{
    /// <summary>
    /// The [controller] token drops the Controller suffix, so the endpoints resolve to
    /// user/Match/SaveMatch, user/Match/StartMatch and user/Match/LeaveMatch.
    /// </summary>
    [Route("user/[controller]")]
    [ApiController]
    public class MatchController : ControllerBase
    {
        /// <summary>
        /// SaveMatch and StartMatch open their transactions on this context, so every SaveChanges
        /// they make stays uncommitted until tx.Commit.
        /// </summary>
        private readonly DBContext dbContext;

        public MatchController(DBContext context)
        {
            dbContext = context;
        }

        [Route("[action]")]
        [HttpPost]
        public ExpandoObject SaveMatch(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic t1 = new ExpandoObject();
            // The transaction starts before the AppKey check, so even the invalid-key return
            // passes through finally and rolls back an empty transaction.
            var tx = dbContext.Database.BeginTransaction();
            bool isCommit = false;
            try
            {
                if (!AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp))
                {
                    t1.Message = ConstantData.invalidAppKey;
                    return t1;
                }
                // The body is decrypted with CryptoJs.key and CryptoJs.iv and then deserialized as
                // JSON into SaveMatchModel.
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var request = JsonConvert.DeserializeObject<SaveMatchModel>(decryptData);

                // Player is joined only to read NoOfPlayers, the seat count that decides when the
                // match is full. First throws if the GameId is unknown, and the catch block then
                // returns the exception message.
                var game = dbContext.Game.Join(dbContext.Player,
                    g1 => g1.PlayerId,
                    p1 => p1.PlayerId,
                    (g1, p1) => new { g1, p1 }).Where(gp => gp.g1.GameId == request.GameId).Select(gp => new
                    {
                        gp.g1.BonusUsed,
                        gp.g1.EntryAmount,
                        gp.g1.WaitingTime,
                        gp.p1.NoOfPlayers,
                        gp.g1.NoOfQuestions
                    }).First();

                // This is a dry run of the later charge. Bonus is spent first up to BonusUsed,
                // then main, then winning, each only if the request opts in. Example: EntryAmount
                // 50, BonusUsed 10, bonus 25, main 30, winning 20 with both wallets allowed gives
                // 50-10=40, then 40-30=10, then 10-10=0, so the join is accepted.
                decimal remainingAmount = game.EntryAmount;

                var user = dbContext.User.First(x => x.UserId == request.MatchUser.UserId);
                if (user.BonusAmount > 0 && game.BonusUsed > 0)
                {
                    // Subtracts the smaller of the user's bonus balance and the game's BonusUsed
                    // cap.
                    remainingAmount -= user.BonusAmount > game.BonusUsed ? game.BonusUsed : user.BonusAmount;
                }
                if (remainingAmount > 0 && request.IsMainWallet)
                {
                    // Takes at most what the main wallet holds; if the wallet covers the whole
                    // rest, remainingAmount becomes exactly 0.
                    remainingAmount -= remainingAmount > user.MainAmount ? user.MainAmount : remainingAmount;
                }
                if (remainingAmount > 0 && request.IsWinningWallet)
                {
                    remainingAmount -= remainingAmount > user.WinningAmount ? user.WinningAmount : remainingAmount;
                }

                // Any shortfall rejects the join, including when no wallet flag is set and the
                // bonus alone falls short. The return still goes through finally, which rolls
                // back.
                if (remainingAmount != 0)
                {
                    t1.Message = "Insufficient balance !!";
                    return t1;
                }

                // Open matches of this game that are older than MatchSearchingMaxTime seconds move
                // to status 5, so the search below no longer offers them.
                var expiredMatches = dbContext.Match.Where(x => x.CreatedDateTime.AddSeconds(ConstantData.MatchSearchingMaxTime) < DateTime.Now
                                && x.MatchStatus == 1 && x.GameId == request.GameId);

                foreach (var expiredMatch in expiredMatches.ToList())
                {
                    expiredMatch.MatchStatus = 5;
                    // Each change is saved inside the open transaction, so it is undone if the
                    // join later fails.
                    dbContext.SaveChanges();
                }


                Match match_ = null;

                // Takes the first open match of this game that has no MatchUser row for this user,
                // so a user is not seated twice in the same match.
                var waitingMatches = dbContext.Match.Where(x => x.MatchStatus == 1 && x.GameId == request.GameId).ToList();

                foreach (var waitingMatch in waitingMatches)
                {
                    if (!dbContext.MatchUser.Any(x => x.MatchId == waitingMatch.MatchId && x.UserId == request.MatchUser.UserId))
                    {
                        match_ = waitingMatch;
                        break;
                    }
                }

                // When no open match fits, a new status 1 match is created with StartDateTime set
                // to now plus WaitingTime. It is saved at once so its MatchId exists before the
                // MatchUser row that refers to it is inserted.
                if (match_ == null)
                {
                    match_ = new Match
                    {
                        MatchId = Guid.NewGuid(),
                        GameId = request.GameId,
                        CreatedDateTime = DateTime.Now,
                        WaitingTime = game.WaitingTime,
                        StartDateTime = DateTime.Now.AddMilliseconds(game.WaitingTime.TotalMilliseconds),
                        MatchStatus = 1
                    };
                    dbContext.Match.Add(match_);
                    dbContext.SaveChanges();
                }
                // The client-sent MatchUser is completed with server values. These include the
                // chosen match, the entry time and the wallet choices that the full-match branch
                // reads back to decide which wallets to charge.
                request.MatchUser.MatchId = match_.MatchId;
                request.MatchUser.EntryDateTime = DateTime.Now;
                request.MatchUser.IsMainWallet = request.IsMainWallet;
                request.MatchUser.IsWinningWallet = request.IsWinningWallet;

                dbContext.MatchUser.Add(request.MatchUser);
                dbContext.SaveChanges();

                // The count runs after the insert, so it includes the caller. With NoOfPlayers 2,
                // the second join reaches the count and fills the match.
                var matchUsers = dbContext.MatchUser.Where(x => x.MatchId == match_.MatchId);

                if (matchUsers.Count() >= game.NoOfPlayers)
                {
                    // Status 2 is the state StartMatch requires. The start time is reset so the
                    // WaitingTime is counted from the moment the match filled.
                    match_.MatchStatus = 2;
                    match_.StartDateTime = DateTime.Now.AddMilliseconds(game.WaitingTime.TotalMilliseconds);

                    dbContext.SaveChanges();

                    // Selects questions whose song belongs to the request's CategoryId; this query
                    // is used only for the count.
                    var categoryQuestions = dbContext.Question.Join(dbContext.Song,
                        p1 => p1.SongId,
                        s1 => s1.SongId,
                        (p1, s1) => new { p1, s1 }).Where(qs => qs.s1.CategoryId == request.CategoryId).Select(qs => qs.p1);

                    List<int> questionList;
                    // Ordering by Guid.NewGuid shuffles the rows. When more than NoOfQuestions
                    // exist, only that many are taken; otherwise all of them are used, so a small
                    // category yields fewer questions.
                    if (categoryQuestions.Count() > game.NoOfQuestions)
                    {
                        var questions = dbContext.Question.Join(dbContext.Song,
                                    p1 => p1.SongId,
                                    s1 => s1.SongId,
                                    (p1, s1) => new { p1, s1 }).Where(qs => qs.s1.CategoryId == request.CategoryId).Select(qs => qs.p1)
                                    .OrderBy(x => Guid.NewGuid()).Take(game.NoOfQuestions);

                        questionList = questions.Select(x => x.QuestionId).ToList();
                    }
                    else
                    {
                        var questions = dbContext.Question.Join(dbContext.Song,
                                    p1 => p1.SongId,
                                    s1 => s1.SongId,
                                    (p1, s1) => new { p1, s1 }).Where(qs => qs.s1.CategoryId == request.CategoryId).Select(qs => qs.p1)
                                    .OrderBy(x => Guid.NewGuid());

                        questionList = questions.Select(x => x.QuestionId).ToList();

                    }

                    // Each selected question becomes a MatchQuestion row for this match with its
                    // own new id.
                    List<MatchQuestion> matchQuestions = new List<MatchQuestion>();
                    questionList.ForEach(q1 =>
                    {
                        matchQuestions.Add(new MatchQuestion()
                        {
                            MatchId = match_.MatchId,
                            MatchQuestionId = Guid.NewGuid(),
                            QuestionId = q1
                        });
                    });

                    dbContext.MatchQuestion.AddRange(matchQuestions);
                    dbContext.SaveChanges();

                    // Reads the current balances and stored wallet choices of every seated player.
                    // The charges below are therefore computed for all players when the match
                    // fills, not only for the caller.
                    var players = dbContext.MatchUser.Join(dbContext.User,
                    u1 => u1.UserId,
                    u2 => u2.UserId,
                    (u1, u2) => new { u1, u2 }).Where(mu => mu.u1.MatchId == match_.MatchId).Select(mu => new
                    {
                        mu.u2.BonusAmount,
                        mu.u2.MainAmount,
                        mu.u2.WinningAmount,
                        mu.u1.MatchUserId,
                        mu.u1.UserId,
                        mu.u1.IsMainWallet,
                        mu.u1.IsWinningWallet
                    }).ToList();

                    // No balance changes here; each Wallet row is written with Status 3.
                    // StartMatch later sets these rows to Status 1 and subtracts their amounts
                    // from the user balances.
                    List<Wallet> wallets = new List<Wallet>();

                    players.ForEach(u1 =>
                    {
                        // Repeats the dry run's order of bonus, main and winning, writing one
                        // Wallet row per source used. WalletType 2 is bonus, 1 is main and 3 is
                        // winning, matching how StartMatch maps them back. The earlier example
                        // yields rows of 10 (type 2), 30 (type 1) and 10 (type 3).
                        var entryAmount = game.EntryAmount;
                        decimal rechargeAmount = 0;

                        if (u1.BonusAmount > 0 && game.BonusUsed > 0)
                        {
                            rechargeAmount = u1.BonusAmount > game.BonusUsed ? game.BonusUsed : u1.BonusAmount;
                            wallets.Add(new Wallet()
                            {
                                WalletId = Guid.NewGuid(),
                                UserId = u1.UserId,
                                WalletType = 2,
                                PaymentType = 5,
                                Amount = rechargeAmount,
                                Remarks = "Game Play",
                                CreatedDate = DateTime.Now,
                                MatchUserId = u1.MatchUserId,
                                Status = 3
                            });
                            entryAmount -= rechargeAmount;
                        }

                        if (entryAmount > 0 && u1.IsMainWallet)
                        {
                            // Takes the whole rest if the main balance covers it, otherwise the
                            // full main balance.
                            rechargeAmount = entryAmount > u1.MainAmount ? u1.MainAmount : entryAmount;
                            wallets.Add(new Wallet()
                            {
                                WalletId = Guid.NewGuid(),
                                UserId = u1.UserId,
                                WalletType = 1,
                                PaymentType = 5,
                                Amount = rechargeAmount,
                                Remarks = "Game Play",
                                CreatedDate = DateTime.Now,
                                MatchUserId = u1.MatchUserId,
                                Status = 3
                            });
                            entryAmount -= rechargeAmount;
                        }

                        if (entryAmount > 0 && u1.IsWinningWallet)
                        {
                            rechargeAmount = entryAmount > u1.WinningAmount ? u1.WinningAmount : entryAmount;
                            wallets.Add(new Wallet()
                            {
                                WalletId = Guid.NewGuid(),
                                UserId = u1.UserId,
                                WalletType = 3,
                                PaymentType = 5,
                                Amount = rechargeAmount,
                                Remarks = "Game Play",
                                CreatedDate = DateTime.Now,
                                MatchUserId = u1.MatchUserId,
                                Status = 3
                            });
                            entryAmount -= rechargeAmount;
                        }

                    });

                    dbContext.Wallet.AddRange(wallets);
                    dbContext.SaveChanges();
                }

                // The commit comes before the response query. Setting isCommit afterwards tells
                // finally not to roll back.
                tx.Commit();
                isCommit = true;

                // Lists the other players for the response, leaving out the caller's own MatchUser
                // row and any row carrying the caller's UserId.
                var joinedUsers = dbContext.MatchUser.Join(dbContext.User,
                u1 => u1.UserId,
                u2 => u2.UserId,
                (u1, u2) => new { u1, u2 }).Where(u1 => u1.u1.MatchId == match_.MatchId && u1.u1.MatchUserId != request.MatchUser.MatchUserId && u1.u2.UserId != request.MatchUser.UserId).Select(u1 => new
                {
                    u1.u2.UserName,
                    u1.u2.UserPhoto
                }).ToList();

                t1.JoinedUserList = joinedUsers;
                t1.MatchId = match_.MatchId;
                t1.StartDateTime = match_.StartDateTime;
                // Returned with the match state; it is the same limit used above to expire open
                // matches.
                t1.MatchSearchingMaxTime = ConstantData.MatchSearchingMaxTime;
                t1.MatchUserId = request.MatchUser.MatchUserId;
                t1.MatchStatus = match_.MatchStatus;
                t1.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Exceptions whose message contains FK get a fixed message; any other exception
                // message is returned as it is.
                if (ex.Message.Contains("FK"))
                {
                    t1.Message = "This record is already exist.";
                }
                else
                {
                    t1.Message = ex.Message;
                }
            }
            finally
            {
                // Runs on every exit from the try, including the early returns, so no partial join
                // is left in the database.
                if (!isCommit)
                {
                    tx.Rollback();
                }
            }
            return t1;
        }

        [Route("[action]")]
        [HttpPost]
        public ExpandoObject StartMatch(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic t1 = new ExpandoObject();
            IDbContextTransaction? tx = null;
            bool? isCommit = null;
            try
            {
                if (!AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp))
                {
                    t1.Message = ConstantData.invalidAppKey;
                    return t1;
                }
                // The decrypted body is the match id itself, which is passed to AppData.CheckGuid
                // to get the Guid.
                var request = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var matchId = AppData.CheckGuid(request);
                // First throws when no match has this id, and the catch block returns the
                // exception message.
                var match = dbContext.Match.First(x => x.MatchId == matchId);
                // Only a match that SaveMatch marked full (status 2) can be started.
                if (match.MatchStatus != 2)
                {
                    t1.Message = "Invalid Details !!";
                    return t1;
                }
                tx = dbContext.Database.BeginTransaction();
                isCommit = false;

                // Wallet rows are tied to the match through MatchUserId, and only rows still in
                // Status 3 are picked. Calling StartMatch again therefore finds nothing to charge
                // and still reports success.
                var pendingWallets = dbContext.MatchUser.Join(dbContext.Wallet,
                m1 => m1.MatchUserId,
                m2 => m2.MatchUserId,
                (m1, m2) => new { m1, m2 }).Where(m1 => m1.m1.MatchId == matchId && m1.m2.Status == 3).Select(m1 => m1.m2);

                foreach (var wallet in pendingWallets.ToList())
                {
                    wallet.Status = 1;
                    wallet.UpdatedDate = DateTime.Now;
                    dbContext.SaveChanges();

                    var walletUser = dbContext.User.First(x => x.UserId == wallet.UserId);

                    // WalletType picks the balance to reduce: 1 main, 2 bonus, 3 winning. Any
                    // other type marks the row settled without changing a balance.
                    if (wallet.WalletType == 1)
                    {
                        walletUser.MainAmount -= wallet.Amount;
                    }
                    else if (wallet.WalletType == 2)
                    {
                        walletUser.BonusAmount -= wallet.Amount;
                    }
                    else if (wallet.WalletType == 3)
                    {
                        walletUser.WinningAmount -= wallet.Amount;
                    }

                    // Balances are saved once per row, and every change stays inside the
                    // transaction until the commit below.
                    dbContext.SaveChanges();
                }

                tx.Commit();
                isCommit = true;
                t1.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                {
                    t1.Message = "This record is already exist.";
                }
                else
                {
                    t1.Message = ex.Message;
                }
            }
            finally
            {
                // Rolls back only when a transaction was opened and not committed; returns before
                // it was opened leave nothing to undo.
                if (isCommit == false && tx != null)
                {
                    tx.Rollback();
                }
            }
            return t1;
        }

        [Route("[action]")]
        [HttpPost]
        public ExpandoObject LeaveMatch(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic t1 = new ExpandoObject();
            try
            {
                if (!AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp))
                {
                    t1.Message = ConstantData.invalidAppKey;
                    return t1;
                }
                var request = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var matchId = AppData.CheckGuid(request);
                var match = dbContext.Match.First(x => x.MatchId == matchId);
                if (match.MatchStatus == 1)
                {
                    match.MatchStatus = 5;
                    dbContext.SaveChanges();
                }
                t1.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                {
                    t1.Message = "This record is already exist.";
                }
                else
                {
                    t1.Message = ex.Message;
                }
            }
            return t1;
        }
    }
}
