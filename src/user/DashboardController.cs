/*
 * Serves a POST endpoint under user/Dashboard that checks the AppKey header for the user app type
 * and then returns every active language with its active categories. Any exception is caught and
 * its text is returned in Message, so failures still come back as a normal response.
 */
using System;
using System.Dynamic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SongeetUtils;
using SongeetUtils.Commands;
using SongeetUtils.Models;

namespace AlvoDor.Controllers.user
{
    [Route("user/[controller]")]
    [ApiController]
    public class DashboardController : ControllerBase
    {
        private readonly DBContext dbContext;
        public  DashboardController(DBContext context)
        {
            dbContext = context;
        }
        [Route("LanguageCategoryList")]
        [HttpPost]
        public ExpandoObject LanguageCategoryList([FromHeader] string AppKey)
        {
            dynamic result = new ExpandoObject();
            try
            {
                // If this check throws, the queries below are skipped and control goes straight to
                // the catch.
                AppData.CheckAppKey(dbContext,AppKey,(byte)AppType.UserApp);
                var languages = dbContext.Language.Where(l => l.Status == (byte)DataStatus.Active);
                var mergedData = languages.Select(l1 =>  
                    new 
                    {
                        LanguageId = l1.LanguageId,
                        LanguageName = l1.LanguageName,
                        CategoryList = dbContext.Category.Where(c1 => c1.Status == (byte)DataStatus.Active && c1.LanguageId == l1.LanguageId).Select(c1 => new
                        {
                            CategoryId = c1.CategoryId,
                            CategoryName = c1.CategoryName,
                            Thumbnail = c1.Thumbnail
                        }).ToList()
                    }
                ).ToList();
                // Languages with no active categories are dropped, so an empty LanguageList means
                // no language qualifies.
                result.LanguageList = mergedData.Where(x=>x.CategoryList.Any()).ToList();
                result.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // LanguageList is never set on this path, so the response carries only Message.
                result.Message = ex.Message;
            }
            return result;
        }
    }
}
