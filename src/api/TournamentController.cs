/*
 * Serves three POST endpoints that list, create or update, and delete tournament rows through the
 * injected DBContext. Each action first checks the AppKey header against an app type: the user app
 * for listing, the admin app for writes. It then queries or changes tournaments and returns an
 * ExpandoObject with a Message and, for the list, the rows. Exceptions thrown inside an action are
 * caught, and their message is put into the response, so the caller sees failure only in Message.
 */
using Microsoft.AspNetCore.Mvc;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Models;
using System.Dynamic;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class TournamentController : ControllerBase
    {
        private readonly DBContext dbContext;
        public TournamentController(DBContext context)
        {
            dbContext = context;
        }
        [Route("TournamentList")]
        [HttpPost]
        public ExpandoObject TournamentList(Tournament model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic response = new ExpandoObject();
            try
            {
                // The key check runs before any query, so if it throws, the catch returns its
                // message and no list.
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                // A Status of 0 matches any status. A TournamentId equal to the default GUID that
                // CheckGuid returns selects every tournament; any other id selects only that one.
                // The inner join with Category leaves out tournaments whose CategoryId has no
                // matching category.
                var tournamentList = (
                    from s1 in dbContext.Tournament
                    join l1 in dbContext.Category on s1.CategoryId equals l1.CategoryId
                    where (model.Status == 0 || model.Status == s1.Status)
                    && (model.TournamentId == AppData.CheckGuid(ConstantData.DefaultGuid)
                    || model.TournamentId == s1.TournamentId)
                    orderby s1.TournamentName
                    select new
                    {
                        TournamentId = s1.TournamentId,
                        TournamentName = s1.TournamentName,
                        Thumbnail = s1.Thumbnail,
                        CategoryId = s1.CategoryId,
                        CategoryName = l1.CategoryName,
                        PriceAmount = s1.PriceAmount,
                        EntryAmount = s1.EntryAmount,
                        MaxUsers = s1.MaxUsers,
                        StartTime = s1.StartTime,
                        Status = s1.Status
                    }
                    ).ToList();
                response.TournamentList = tournamentList;
                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
            }
            return response;
        }
        [Route("SaveTournament")]
        [HttpPost]
        public ExpandoObject SaveTournament(Tournament model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic response = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                Tournament row = null!;
                // An id other than the default GUID means updating a stored row. First throws when
                // none matches, and the catch returns that message. The default id instead creates
                // a row with a fresh GUID.
                if (model.TournamentId != AppData.CheckGuid(ConstantData.DefaultGuid))
                    row = dbContext.Tournament.Where(x =>
                    x.TournamentId == model.TournamentId).First();
                else
                {
                    row = new Tournament { TournamentId = Guid.NewGuid() };
                }
                row.TournamentName = model.TournamentName;
                row.CategoryId = model.CategoryId;
                row.PriceAmount = model.PriceAmount;
                row.EntryAmount = model.EntryAmount;
                row.MaxUsers = model.MaxUsers;
                row.StartTime = model.StartTime;
                row.Status = model.Status;
                // The thumbnail changes only when a non-empty value differs from the stored one.
                // Sending an empty value keeps the old thumbnail, and sending back the stored
                // value avoids saving the file again.
                if (!string.IsNullOrEmpty(model.Thumbnail) && model.Thumbnail != row.Thumbnail)
                {
                    row.Thumbnail = AdminUtils.SaveFile(model.Thumbnail, "photo", ".jpg");
                }
                // Only new rows need Add, because loaded rows are tracked and SaveChanges writes
                // their changed fields.
                if (model.TournamentId == AppData.CheckGuid(ConstantData.DefaultGuid))
                    dbContext.Tournament.Add(row);
                dbContext.SaveChanges();
                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Exception text containing "FK" is reported with the fixed duplicate message; any
                // other text is passed through.
                if (ex.Message.Contains("FK"))
                    response.Message = "This record is already exist.";
                else
                    response.Message = ex.Message;
            }
            return response;
        }
        [Route("DeleteTournament")]
        [HttpPost]
        public ExpandoObject DeleteTournament(Tournament model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic response = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                // Deleting an id with no match makes First throw, so the response carries that
                // message instead of success.
                var row = dbContext.Tournament.Where(x =>
                  x.TournamentId == model.TournamentId).First();
                dbContext.Tournament.Remove(row);
                dbContext.SaveChanges();
                response.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                    response.Message = "This record is in use.so can't delete.";
                else
                    response.Message = ex.Message;
            }
            return response;
        }
    }
}
