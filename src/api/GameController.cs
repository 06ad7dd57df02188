/*
 * Serves POST endpoints that list, create or update, and delete Game rows through an injected
 * database context. Each action checks the AppKey header and decrypts the request payload with the
 * shared CryptoJs key and IV. It then queries or saves, and returns an ExpandoObject whose Message
 * holds the success text or the caught exception's message. Every action catches all exceptions
 * and reports them in Message, so callers must read it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class GameController : ControllerBase
    {
        /// <summary>
        /// Context supplied through the constructor; all three actions query and save through it.
        /// </summary>
        private readonly DBContext dbContext;

        public GameController(DBContext context)
        {
            dbContext = context;
        }

        [HttpPost]
        [Route("GameList")]
        public System.Dynamic.ExpandoObject GameList(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic retResult = new System.Dynamic.ExpandoObject();
            try
            {
                // The key check runs before decryption, so if it throws, the catch returns its
                // message and no data is read.
                AppData.CheckAppKey(dbContext, AppKey);
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var game = JsonConvert.DeserializeObject<Game>(decryptData);
                // The inner join drops any game whose PlayerId has no Player row. The projection
                // adds that player's NoOfPlayers and NoOfWinner to each game, and the list is
                // ordered by GameNo.
                var games = dbContext.Game.Join(dbContext.Player, d1 => d1.PlayerId, p1 => p1.PlayerId, (d1, p1) => new { d1, p1 }).OrderBy(h=>h.d1.GameNo).Select(h2 => new { h2.d1.GameId, h2.p1.NoOfPlayers, h2.p1.NoOfWinner, h2.d1.PlayerId, h2.d1.GameName, h2.d1.GameNo, h2.d1.WaitingTime, h2.d1.NoOfQuestions, h2.d1.EntryAmount, h2.d1.BonusUsed, h2.d1.PriceAmount, h2.d1.Status }).ToList();
                retResult.GameList = games;
                retResult.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                retResult.Message = ex.Message;
            }
            return retResult;

        }
        [HttpPost]
        [Route("saveGame")]
        public System.Dynamic.ExpandoObject SaveGame(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic? retResult = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey);
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var requsetModel = JsonConvert.DeserializeObject<Game>(decryptData);
                Game? game =null;
                // A GameId equal to CheckGuid's result for DefaultGuid marks a new game. Any other
                // id loads the existing row, and First throws when no row matches, which the catch
                // reports.
                if (requsetModel.GameId != AppData.CheckGuid(ConstantData.DefaultGuid))
                {
                    game = dbContext.Game.Where(x => x.GameId == requsetModel.GameId).First();
                }
                else { 
                    game = new Game();
                    game.GameId = Guid.NewGuid();
                }
                // These assignments apply to both branches; a loaded entity is tracked, so
                // SaveChanges writes the changes without an Update call.
                game.BonusUsed = requsetModel.BonusUsed;
                game.EntryAmount = requsetModel.EntryAmount;
                game.NoOfQuestions=requsetModel.NoOfQuestions;
                game.WaitingTime=requsetModel.WaitingTime;
                game.GameNo=requsetModel.GameNo;
                game.GameName = requsetModel.GameName;
                game.PlayerId = requsetModel.PlayerId;
                game.PriceAmount = requsetModel.PriceAmount;
                game.Status = requsetModel.Status;
                // Only the new entity needs Add; the same comparison picks the branch again.
                if (requsetModel.GameId == AppData.CheckGuid(ConstantData.DefaultGuid))
                {
                    dbContext.Game.Add(game);
                }
                dbContext.SaveChanges();
                retResult.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Any exception message containing "IX" is shown as a duplicate-record message;
                // all others pass through unchanged.
                if (ex.Message.Contains("IX"))
                    retResult.Message = "This record is already exist";
                else
                    retResult.Message = ex.Message;
            }
            return retResult;
        }

        [HttpPost]
        [Route("deleteGame")]
        public System.Dynamic.ExpandoObject DeleteGame(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic retResult = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey);
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                // The decrypted payload is bare GUID text, not JSON. A malformed value makes the
                // Guid constructor throw FormatException, and a missing row makes First throw.
                var game = dbContext.Game.Where(x => x.GameId == new Guid(decryptData)).First();
                dbContext.Game.Remove(game);
                dbContext.SaveChanges();
                retResult.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Messages containing "FK" are reported as the game being in use; others are
                // returned as they are.
                if (ex.Message.Contains("FK"))
                    retResult.Message = "This record is in use.so can't delete.";
                else
                    retResult.Message = ex.Message;
            }
            return retResult;
        }
    }
}
