/*
 * Admin-only endpoints to list, create or update, and delete Language rows through the injected
 * database context. Each action first checks the AppKey header against the admin app type inside
 * its try block, then works on dbContext.Language. Every action returns a dynamic object whose
 * Message holds either the success text or the caught exception's message, so failures are
 * reported in the body rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using SongeetUtils;
using SongeetUtils.Models;
using System.Dynamic;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class LanguageController : ControllerBase
    {
        private readonly SongeetUtils.DBContext dbContext;
        public LanguageController(SongeetUtils.DBContext context)
        {
            this.dbContext = context;
        }

        [Route("LanguageList")]
        [HttpPost]
        public ExpandoObject LanguageList(Language model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic result = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);

                // A zero Status or LanguageId turns that filter off. For example, Status 1 with
                // LanguageId 0 returns every language with status 1, ordered by id.
                List<object> languageList = dbContext.Language
                        .Where(s1 =>
                            (model.Status == 0 || s1.Status == model.Status) &&
                            (model.LanguageId == 0 || s1.LanguageId== model.LanguageId)
                        )
                        .OrderBy(s1 => s1.LanguageId)
                        .Select(s1 => new
                        {
                            s1.LanguageId,
                            s1.LanguageName,
                            s1.Status
                        })
                        .ToList<object>();
                result.LanguageList = languageList;
                result.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        [Route("SaveLanguage")]
        [HttpPost]
        public ExpandoObject SaveLanguage(Language model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic result = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);

                Language language = new Language();
                // An id above zero loads the existing row. First throws when no row matches, so an
                // unknown id ends in the catch with that exception's message.
                if (model.LanguageId > 0)
                {
                    language = dbContext.Language.Where(x => x.LanguageId == model.LanguageId).First();
                }
                language.LanguageName = model.LanguageName;
                language.Status = model.Status;
                // A row loaded by id keeps its nonzero id, so only a freshly created entity is
                // added. The loaded row is already tracked, and SaveChanges writes its new values.
                if (language.LanguageId == 0)
                {
                    dbContext.Language.Add(language);
                }

                dbContext.SaveChanges();
                result.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Any exception message containing "FK" is replaced with the fixed duplicate text;
                // other messages are passed through unchanged.
                if(ex.Message.Contains("FK"))
                    result.Message = "This record is already exist.";
                else
                    result.Message = ex.Message;
            }
            return result;
        }

        [Route("DeleteLanguage")]
        [HttpPost]
        public ExpandoObject DeleteLanguage(Language model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic result = new System.Dynamic.ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);

                // First throws when the id is not found, and that error surfaces through Message.
                Language language = dbContext.Language.First(x => x.LanguageId == model.LanguageId);

                dbContext.Language.Remove(language);
                dbContext.SaveChanges();
                result.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Messages containing "FK" get the fixed in-use text; all others are returned as
                // they are.
                if (ex.Message.Contains("FK"))
                    result.Message = "This record is in use.so can't delete.";
                else
                    result.Message = ex.Message;
            }
            return result;
        }
    }
}
