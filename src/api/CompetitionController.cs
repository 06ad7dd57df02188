/*
 * Exposes three POST endpoints for a competition game. Each one checks an app key header, decrypts
 * the request body and deserializes it as JSON before querying the database. GameList and
 * PlayerList return active rows as anonymous projections. SaveMatch takes a game's entry fee out
 * of a user's bonus, main and winning balances, then places the user in an open match for that
 * game or creates a new one. Each endpoint returns an ExpandoObject whose Message holds either the
 * success constant or the text of any exception caught inside the handler.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Commands;
using SongeetUtils.Models;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class CompetitionController : ControllerBase
    {
        /// <summary>
        /// Injected context that all three endpoints use for their queries and saves.
        /// </summary>
        private readonly DBContext dbContext;

        public CompetitionController(DBContext context)
        {
            dbContext = context;
        }

        [HttpPost]
        [Route("GameList")]
        public System.Dynamic.ExpandoObject GameList(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic responseObject = new System.Dynamic.ExpandoObject();
            try
            {
                // The key check runs before decryption and any query. If it throws, the catch
                // below turns the exception into the response message.
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                string requestString = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                Game model = JsonConvert.DeserializeObject<Game>(requestString)!;
                // The inner join drops games with no matching player row. Both rows must be
                // active. A request PlayerId equal to ConstantData.DefaultGuid2 turns off the
                // player filter, so games for every player configuration come back, sorted by
                // GameNo.
                var dataList = dbContext.Game.Join(dbContext.Player,
                    d1 => d1.PlayerId,
                    p1 => p1.PlayerId,
                    (d1, p1) => new { d1, p1 })
                    .Where(h => h.d1.Status == (byte)DataStatus.Active && h.p1.Status == (byte)DataStatus.Active
                        && (h.d1.PlayerId == model.PlayerId || model.PlayerId == ConstantData.DefaultGuid2))
                    .OrderBy(h => h.d1.GameNo)
                    .Select(h => new
                    {
                        h.d1.GameId,
                        h.d1.PlayerId,
                        h.d1.GameName,
                        h.d1.GameNo,
                        h.d1.WaitingTime,
                        h.d1.NoOfQuestions,
                        h.d1.EntryAmount,
                        h.d1.BonusUsed,
                        h.d1.PriceAmount,
                    }).ToList();
                responseObject.GameList = dataList;
                responseObject.Message = ConstantData.SuccessMessage;
            }
            catch (Exception exc)
            {
                // On failure only Message is set, so callers cannot rely on GameList being
                // present.
                responseObject.Message = exc.Message;
            }
            return responseObject;
        }

        [HttpPost]
        [Route("PlayerList")]
        public System.Dynamic.ExpandoObject PlayerList(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic responseObject = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                string requestString = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                Player model = JsonConvert.DeserializeObject<Player>(requestString)!;
                // Returns every active player configuration with the smallest NoOfPlayers first.
                var dataList = dbContext.Player
                    .Where(d1 => d1.Status == (byte)DataStatus.Active)
                    .OrderBy(d1 => d1.NoOfPlayers)
                    .Select(d1 => new
                    {
                        d1.PlayerId,
                        d1.NoOfPlayers,
                        d1.NoOfWinner,
                        d1.Status,
                    })
                    .ToList();
                responseObject.PlayerList = dataList;
                responseObject.Message = ConstantData.SuccessMessage;
            }
            catch (Exception exc)
            {
                responseObject.Message = exc.Message;
            }
            return responseObject;
        }

        [HttpPost]
        [Route("SaveMatch")]
        public System.Dynamic.ExpandoObject SaveMatch(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic responseObject = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                string requestString = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                SaveMatchModel request = JsonConvert.DeserializeObject<SaveMatchModel>(requestString)!;
                // First throws when no game with this GameId joins to a player row. The catch then
                // reports that exception's message.
                var gameModel = dbContext.Game.Join(dbContext.Player,
                    g1 => g1.PlayerId,
                    p1 => p1.PlayerId,
                    (g1, p1) => new { g1, p1 })
                    .Where(g => g.g1.GameId == request.Match.GameId)
                    .Select(g => new
                    {
                        g.g1.BonusUsed,
                        g.g1.EntryAmount,
                        g.g1.WaitingTime,
                        g.p1.NoOfPlayers,   
                    }).First();

                // usedWalletAmount starts at the entry fee and counts down as each wallet pays.
                // walletAmount is reused as the share taken at each step.
                Decimal usedWalletAmount = gameModel.EntryAmount, walletAmount;
                var userModel = dbContext.User.First(x => x.UserId == request.MatchUser.UserId);
                // Bonus pays first, capped at the game's BonusUsed. Example: fee 50, BonusUsed 10,
                // bonus balance 4 takes 4, leaving 46.
                if(userModel.BonusAmount > 0 && gameModel.BonusUsed > 0)
                {
                    walletAmount = userModel.BonusAmount > gameModel.BonusUsed ? gameModel.BonusUsed : userModel.BonusAmount;
                    usedWalletAmount -= walletAmount;
                    userModel.BonusAmount -= walletAmount;
                }
                // The main wallet is charged only when the request allows it, and only up to its
                // balance. Continuing the example, a main balance of 30 is emptied, leaving 16.
                if (usedWalletAmount > 0 && request.IsMainWallet)
                {
                    walletAmount = usedWalletAmount > userModel.MainAmount ? userModel.MainAmount : usedWalletAmount;
                    usedWalletAmount -= walletAmount;
                    userModel.MainAmount -= walletAmount;
                }
                // The winning wallet covers what is left under the same rule. A winning balance of
                // 20 pays 16 and keeps 4, bringing the remainder to 0.
                if (usedWalletAmount > 0 && request.IsWinningWallet)
                {
                    walletAmount = usedWalletAmount > userModel.WinningAmount ? userModel.WinningAmount : usedWalletAmount;
                    usedWalletAmount -= walletAmount;
                    userModel.WinningAmount -= walletAmount;
                }
                // The deductions above changed only the in-memory user entity. This return path
                // calls no SaveChanges, so this method does not write them.
                if (usedWalletAmount > 0)
                {
                    responseObject.Message = "Insufficient balance !!";
                    return responseObject;
                }


                Match match = null!;
                // An open match has MatchStatus 1, belongs to this game and has no entry for this
                // user yet. This prevents the same user joining one match twice.
                var matchQuery = dbContext.Match
                    .Where(x => x.MatchStatus == 1 && x.GameId == request.Match.GameId
                        && !dbContext.MatchUser.Any(mu => mu.MatchId == x.MatchId && mu.UserId == request.MatchUser.UserId));
                if (matchQuery.Any())
                {
                    match = matchQuery.First();
                }
                else
                {
                    // With no open match, the client's Match becomes a new one whose start time is
                    // now plus the game's waiting time. Saving it here produces the MatchId that
                    // the entry below needs.
                    match = request.Match;
                    match.CreatedDateTime = DateTime.Now;
                    match.WaitingTime = gameModel.WaitingTime;
                    match.StartDateTime = DateTime.Now.AddMilliseconds(gameModel.WaitingTime.TotalMilliseconds);
                    match.MatchStatus = 1;
                    dbContext.Match.Add(match);
                    dbContext.SaveChanges();
                }
                // The next SaveChanges also writes the user's reduced balances, since that entity
                // is tracked by the same context.
                request.MatchUser.MatchId = match.MatchId;
                request.MatchUser.EntryDateTime = DateTime.Now;
                dbContext.MatchUser.Add(request.MatchUser);
                dbContext.SaveChanges();

                // Once the entry count reaches the game's NoOfPlayers, the match moves to status 2
                // and stops matching the open-match query. With 4 players, the fourth entry closes
                // it.
                if (dbContext.MatchUser.Where(x => x.MatchId == match.MatchId).Count() >= gameModel.NoOfPlayers)
                {
                    match.MatchStatus = 2;
                    dbContext.SaveChanges();
                }
                responseObject.Message = ConstantData.SuccessMessage;
            }
            catch (Exception exc)
            {
                responseObject.Message = exc.Message;
            }
            return responseObject;
        }

        /// <summary>
        /// Shape of the decrypted SaveMatch body: the match to create if none is open, the user's
        /// entry row, and flags for which wallets may pay beyond the bonus.
        /// </summary>
        public class SaveMatchModel
        {
            public Match Match { get; set; }
            public MatchUser MatchUser { get; set; }
            public List<Wallet> WalletList { get; set; }
            public bool IsMainWallet { get; set; }
            public bool IsWinningWallet { get; set; }
        }
    }
}
