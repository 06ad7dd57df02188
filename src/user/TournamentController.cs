/*
 * Two POST endpoints for the user app return the tournament list and the category list as dynamic
 * objects. Each first passes the AppKey header and the user app type to AppData.CheckAppKey, then
 * runs a join query on the injected DBContext. On success it attaches the list and a success
 * message. If the check or the query throws, the response carries only the exception's message, so
 * callers must read Message to tell the cases apart.
 */
using SongeetUtils;
using SongeetUtils.Commands;
using SongeetUtils.Models;
using Microsoft.AspNetCore.Mvc;

namespace AlvoDor.Controllers.user 
{
    [Route("user/[controller]")]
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
        public System.Dynamic.ExpandoObject TournamentList([FromHeader] string AppKey)
        {
            dynamic obj = new System.Dynamic.ExpandoObject(); 

            try
            {

                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);

                // Only StartTime is compared with the current time of day; the date plays no part.
                // At 14:30, for example, a tournament starting at 15:00 is listed and one at 14:00
                // is not. The inner join drops any tournament whose CategoryId has no matching
                // category.
                var data = dbContext.Tournament.Join(dbContext.Category, s1 => s1.CategoryId, l1 => l1.CategoryId, (s1, l1) => new { s1, l1 })
               .Where(h => h.s1.Status == (byte)DataStatus.Active && DateTime.Now.TimeOfDay <= h.s1.StartTime)
               .OrderBy(h => h.s1.StartTime)
               .Select(h => new
               {
                   h.s1.TournamentId,
                   h.s1.TournamentName,
                   h.s1.Thumbnail,
                   h.s1.CategoryId,
                   h.l1.CategoryName,
                   h.s1.PriceAmount,
                   h.s1.EntryAmount,
                   h.s1.MaxUsers,
                   h.s1.StartTime,

               }).ToList();

                obj.TournamentList = data;
                obj.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {
                // On failure the TournamentList property is never set, so the object holds Message
                // alone.
                obj.Message = ex.Message;
            }

            return obj;
        }

        [Route("CategoryList")]
        [HttpPost]
        public System.Dynamic.ExpandoObject CategoryList(Category obj, [FromHeader] string AppKey)
        {
            dynamic resobj = new System.Dynamic.ExpandoObject();

            try
            {

                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);


                // A category is listed only when both it and its joined language are active,
                // sorted by name.
                var data = dbContext.Category.Join(dbContext.Language, s1 => s1.LanguageId, l1 => l1.LanguageId, (s1, l1) => new { s1, l1 })
                    .Where(h => h.s1.Status == (int)DataStatus.Active && h.l1.Status == (int)DataStatus.Active)
                    .OrderBy(h => h.s1.CategoryName)
                    .Select(h => new
                    {
                        h.s1.CategoryId,
                        h.s1.CategoryName,
                        h.s1.Thumbnail
                    
                    }).ToList();

                resobj.CategoryList = data;
                resobj.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {
                resobj.Message = ex.Message;
            }

            return resobj;
        }


    }
}
