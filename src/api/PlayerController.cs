/*
 * Exposes three POST endpoints that list, create-or-update and delete Player rows through the
 * injected DBContext. Each action first checks the AppKey header with AppData.CheckAppKey and then
 * decrypts the request field with CryptoJs using the shared key and iv. Outcomes come back only
 * through a Message property on a dynamic ExpandoObject. Exceptions are caught and their text is
 * returned as an ordinary response, not as an error status. Saves and deletes call SaveChanges
 * once per request.
 */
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
    public class PlayerController : ControllerBase
    {
        private readonly DBContext dbContext;
        /// <summary>
        /// The context is supplied by dependency injection and shared by all three actions of this
        /// instance.
        /// </summary>
        public PlayerController(DBContext context)
        {
            dbContext = context;
        }

        [HttpPost]
        [Route("PlayerList")]
        public System.Dynamic.ExpandoObject PlayerList(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();

            try
            {
                // The key check runs before decryption; if it throws, the catch returns its
                // message and no data is read or written.
                AppData.CheckAppKey(dbContext, AppKey);
                string decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);

                Player model = JsonConvert.DeserializeObject<Player>(decryptData);
                // Rows are sorted by NoOfPlayers ascending and only four columns are projected;
                // the decrypted model plays no part in this query.
                var list = dbContext.Player.OrderBy(d1 => d1.NoOfPlayers).Select(d1 => new
                {
                    d1.PlayerId,
                    d1.NoOfPlayers,
                    d1.NoOfWinner,
                    d1.Status
                }).ToList();

                response.PlayerList = list;
                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }

            return response;
        }

        [HttpPost]
        [Route("savePlayer")]
        public System.Dynamic.ExpandoObject SavePlayer(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();

            try
            {
                AppData.CheckAppKey(dbContext, AppKey);
                string decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);

                Player model = JsonConvert.DeserializeObject<Player>(decryptData);
                Player player = null;
                // A PlayerId equal to the value CheckGuid returns for ConstantData.DefaultGuid
                // marks a new record. Any other id must already exist, or First throws and its
                // message becomes the response.
                if (model.PlayerId != AppData.CheckGuid(ConstantData.DefaultGuid))
                {
                    player = dbContext.Player.Where(x => x.PlayerId == model.PlayerId).First();
                }
                else { player = new Player { PlayerId = Guid.NewGuid() }; }

                player.NoOfPlayers = model.NoOfPlayers;
                player.NoOfWinner = model.NoOfWinner;
                player.Status = model.Status;
                // Only new players are added. An existing one is already tracked from the query,
                // so setting its fields is enough for SaveChanges to update it.
                if (model.PlayerId == AppData.CheckGuid(ConstantData.DefaultGuid)) { dbContext.Player.Add(player); }
                dbContext.SaveChanges();

                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Any message containing "IX" is reported as a duplicate record; all others are
                // returned unchanged.
                if (ex.Message.Contains("IX"))
                {
                    response.Message = "This record is already exist";
                }
                else
                {
                    response.Message = ex.Message;
                }
            }

            return response;
        }

        [HttpPost]
        [Route("deletePlayer")]
        public System.Dynamic.ExpandoObject DeletePlayer(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();

            try
            {
                AppData.CheckAppKey(dbContext, AppKey);
                string decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                // Here the decrypted payload is a bare id string, not JSON. A malformed value
                // makes the Guid constructor throw a FormatException.
                Player model = dbContext.Player.Where(x => x.PlayerId == new Guid(decryptData)).First();
                dbContext.Player.Remove(model);
                dbContext.SaveChanges();

                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Any message containing "FK" is reported as the record still being in use; all
                // others are returned unchanged.
                if (ex.Message.Contains("FK"))
                {
                    response.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    response.Message = ex.Message;
                }
            }

            return response;
        }
    }
}
