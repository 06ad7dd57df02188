/*
 * Two POST endpoints for the user app return active games and active player setups as dynamic
 * objects. Each one first passes the AppKey header to AppData.CheckAppKey. GameList also decrypts
 * the request body and reads a Game from it to get the PlayerId filter. Any exception in these
 * steps is caught, and its text goes into Message with no list field set.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Commands;
using SongeetUtils.Models;

namespace AlvoDor.Controllers.user
{
    [Route("user/[controller]")]
    [ApiController]
    public class CompetitionController : ControllerBase
    {
        private readonly DBContext dbContext;
        public CompetitionController(DBContext context)
        {
            dbContext = context;
        }

        [HttpPost("GameList")]
        public System.Dynamic.ExpandoObject GameList(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                // The body must be decrypted before it is deserialized. If the JSON deserializes
                // to null, reading model.PlayerId throws, and the catch block reports that error.
                string decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var model = JsonConvert.DeserializeObject<Game>(decryptData);
                // The inner join drops games whose Player row is missing. Both rows must be
                // Active. Passing ConstantData.DefaultGuid2 as PlayerId turns off the player
                // filter, so every active game is returned, ordered by GameNo.
                var gameList = dbContext.Game.Join(dbContext.Player,
                    d1 => d1.PlayerId,
                    p1 => p1.PlayerId,
                    (d1, p1) => new { d1, p1 }).Where(h => h.d1.Status == (byte)DataStatus.Active && h.p1.Status == (byte)DataStatus.Active && (h.d1.PlayerId == model.PlayerId || model.PlayerId == ConstantData.DefaultGuid2)).OrderBy(h => h.d1.GameNo).Select(d1 => new {
                        d1.d1.GameId, d1.d1.PlayerId, d1.d1.GameName, d1.d1.GameNo, d1.d1.WaitingTime, d1.d1.NoOfQuestions, d1.d1.EntryAmount, d1.d1.BonusUsed, d1.d1.PriceAmount }).ToList();
                response.GameList = gameList;
                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }

        [HttpPost("PlayerList")]
        public System.Dynamic.ExpandoObject PlayerList([FromHeader] string AppKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                // The filter keeps only Active rows, so the Status field returned is always
                // Active.
                var playerList = dbContext.Player.Where(d1 => d1.Status == (byte)DataStatus.Active).OrderBy(d1 => d1.NoOfPlayers).Select(d1 => new { d1.PlayerId, d1.NoOfPlayers,d1.NoOfWinner, d1.Status }).ToList();
                response.PlayerList = playerList;
                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }
    }
}
