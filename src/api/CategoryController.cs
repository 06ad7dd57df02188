/*
 * Exposes admin-only POST endpoints that list, create or update, and delete categories through the
 * injected database context. Each action first validates the AppKey header for the admin app type,
 * then works on the Category set. Each action returns an ExpandoObject whose Message holds either
 * the success constant or an error text, because exceptions inside an action are caught instead of
 * propagating.
 */
using Microsoft.AspNetCore.Mvc;
using AlvoDor.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class CategoryController : ControllerBase
    {
        /// <summary>
        /// Context injected per controller instance and shared by all three actions.
        /// </summary>
        readonly SongeetUtils.DBContext dbContext;
        public CategoryController(SongeetUtils.DBContext context)
        {
            dbContext = context;
        }
        [Route("CategoryList")]
        [HttpPost]
        public ExpandoObject CategoryList(SongeetUtils.Models.Category model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic obj = new ExpandoObject();


            try
            {
                // Runs before any data access, so the query below only executes after this check
                // returns.
                SongeetUtils.AppData.CheckAppKey(dbContext, AppKey, (byte)SongeetUtils.AppType.AdminApp);
                // The inner join drops categories whose LanguageId has no matching Language row. A
                // zero Status or CategoryId disables that filter, so Status 0 with CategoryId 5
                // returns only category 5, whatever its status.
                obj.CategoryList = (from s1 in dbContext.Category
                                    join l1 in dbContext.Language on s1.LanguageId equals l1.LanguageId
                                    where (model.Status == 0 || s1.Status == model.Status)
                                    && (model.CategoryId == 0 || s1.CategoryId == model.CategoryId)
                                    orderby s1.CategoryName
                                    select new
                                    {
                                        s1.CategoryId,
                                        s1.CategoryName,
                                        s1.Thumbnail,
                                        s1.LanguageId,
                                        l1.LanguageName,
                                        s1.Status
                                    }).ToList();

                // Set only when the query succeeds; on failure the response carries Message but no
                // CategoryList.
                obj.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                obj.Message = ex.Message;
            }
            return obj;
        }

        [Route("SaveCategory")]
        [HttpPost]
        public ExpandoObject SaveCategory(SongeetUtils.Models.Category model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic obj = new ExpandoObject();


            try
            {
                SongeetUtils.AppData.CheckAppKey(dbContext, AppKey, (byte)SongeetUtils.AppType.AdminApp);
                SongeetUtils.Models.Category category = new SongeetUtils.Models.Category();
                // A positive CategoryId means update; First throws when no row matches, and that
                // text becomes Message.
                if (model.CategoryId > 0)
                {
                    category = dbContext.Category.Where(x => x.CategoryId == model.CategoryId).First();
                }
                category.CategoryName = model.CategoryName;
                category.LanguageId = model.LanguageId;
                category.Status = model.Status;
                // A new file is saved only for a non-empty thumbnail that differs from the stored
                // value, so resending the stored value keeps it.
                if (!string.IsNullOrEmpty(model.Thumbnail) && model.Thumbnail != category.Thumbnail)
                {
                    category.Thumbnail = AdminUtils.SaveFile(model.Thumbnail, "photo", ".jpg");
                }
                // Only a new entity still has CategoryId 0 here and needs adding; a loaded one is
                // already tracked.
                if (category.CategoryId == 0)
                    dbContext.Category.Add(category);
                dbContext.SaveChanges();

                obj.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Only the outer exception's message is searched for "FK" here.
                if (ex.Message.Contains("FK"))
                {
                    obj.Message = "This record is already exist.";
                }
                else
                {
                    obj.Message = ex.Message;
                }
            }
            return obj;
        }

        [Route("DeleteCategory")]
        [HttpPost]
        public ExpandoObject DeleteCategory(SongeetUtils.Models.Category model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic obj = new ExpandoObject();
            try
            {
                SongeetUtils.AppData.CheckAppKey(dbContext, AppKey, (byte)SongeetUtils.AppType.AdminApp);

                // First throws when the id is not found, which ends up in Message.
                SongeetUtils.Models.Category category = dbContext.Category.Where(x => x.CategoryId == model.CategoryId).First();
                dbContext.Category.Remove(category);
                dbContext.SaveChanges();

                obj.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message when there is one, so a wrapped database
                // constraint error can still match "FK".
                if ((ex.InnerException ?? ex).Message.Contains("FK"))
                {
                    obj.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    obj.Message = ex.Message;
                }
            }
            return obj;
        }
    }
}
