/*
 * Serves admin HTTP POST endpoints that list, save and delete Company rows through the injected
 * DBContext. Each action first passes the AppKey header to CheckAppKey with the admin app type,
 * then works on the context. Every action returns an ExpandoObject whose Message holds the success
 * constant or the caught exception's text, so failures come back in the same shape as successes
 * rather than escaping the action.
 */
using System;
using System.Linq;
using AlvoDor.Models;
using Microsoft.AspNetCore.Mvc;
using SongeetUtils.Models;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class CompanyController : ControllerBase
    {
        /// <summary>
        /// Request-scoped context shared by all three actions; SaveChanges is what makes edits
        /// durable.
        /// </summary>
        private readonly SongeetUtils.DBContext dbContext;
        public CompanyController(SongeetUtils.DBContext context)
        {
            dbContext = context;
        }

        [Route("CompanyList")]
        [HttpPost]
        public System.Dynamic.ExpandoObject CompanyList(Company model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic expando = new System.Dynamic.ExpandoObject();
            try
            {
                SongeetUtils.AppData.CheckAppKey(dbContext, AppKey, (byte)SongeetUtils.AppType.AdminApp);
                // A zero Status or CompanyId turns that filter off. For example, Status=1 and
                // CompanyId=0 returns every status-1 company ordered by id. An anonymous
                // projection decides exactly which fields the caller receives.
                expando.CompanyList = dbContext.Company.Where(s1 => (model.Status == 0 || s1.Status == model.Status) && (model.CompanyId == 0 || s1.CompanyId == model.CompanyId)).OrderBy(s1 => s1.CompanyId).Select(s1 => new { s1.CompanyId, s1.CompanyName, s1.ShortName, s1.CompanyAddress, s1.CityName, s1.DistrictName, s1.StateName, s1.PinCode, s1.Email, s1.MobileNo, s1.AlternateNo, s1.Website, s1.LogoPNG, s1.Logo, s1.Status }).ToList();
                expando.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception exe)
            {
                // Exceptions from the key check or the query end up here as text, and CompanyList
                // is then never set.
                expando.Message = exe.Message;
            }
            return expando;
        }

        [Route("SaveCompany")]
        [HttpPost]
        public System.Dynamic.ExpandoObject SaveCompany(Company model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic expando = new System.Dynamic.ExpandoObject();
            try
            {
                SongeetUtils.AppData.CheckAppKey(dbContext, AppKey, (byte)SongeetUtils.AppType.AdminApp);
                Company _model = new Company();
                // A positive id means update. First throws when no row matches, so an unknown id
                // yields an error message instead of a new insert.
                if (model.CompanyId > 0)
                {
                    _model = dbContext.Company.Where(x => x.CompanyId == model.CompanyId).First();
                }

                _model.CompanyName = model.CompanyName;
                _model.ShortName = model.ShortName;
                _model.CompanyAddress = model.CompanyAddress;
                _model.CityName = model.CityName;
                _model.DistrictName = model.DistrictName;
                _model.StateName = model.StateName;
                _model.PinCode = model.PinCode;
                _model.Email = model.Email;
                _model.MobileNo = model.MobileNo;
                _model.AlternateNo = model.AlternateNo;
                _model.Website = model.Website;
                _model.Status = model.Status;
                // The logo is replaced only when a non-empty value differs from the stored one.
                // The stored value becomes whatever SaveFile returns, so resending that returned
                // value leaves the logo unchanged.
                if (!string.IsNullOrEmpty(model.LogoPNG) && model.LogoPNG != _model.LogoPNG)
                {
                    _model.LogoPNG = AdminUtils.SaveFile(model.LogoPNG, "", ".png");
                }
                if (!string.IsNullOrEmpty(model.Logo) && model.Logo != _model.Logo)
                {
                    _model.Logo = AdminUtils.SaveFile(model.Logo, "", ".jpg");
                }

                // A new entity still has id 0, so only new entities are added; loaded rows are
                // already tracked and just need SaveChanges.
                if (_model.CompanyId == 0)
                {
                    dbContext.Company.Add(_model);
                }

                dbContext.SaveChanges();
                expando.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception exe)
            {
                // Only the outer message is checked for "FK" here, unlike DeleteCompany.
                if (exe.Message.Contains("FK"))
                {
                    expando.Message = "This record is already exist.";
                }
                else
                {
                    expando.Message = exe.Message;
                }
            }
            return expando;
        }

        [Route("DeleteCompany")]
        [HttpPost]
        public System.Dynamic.ExpandoObject DeleteCompany(Company model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic expando = new System.Dynamic.ExpandoObject();
            try
            {
                SongeetUtils.AppData.CheckAppKey(dbContext, AppKey, (byte)SongeetUtils.AppType.AdminApp);
                // First throws when the id is missing, which yields the exception text rather than
                // a silent no-op.
                Company _model = dbContext.Company.Where(x => x.CompanyId == model.CompanyId).First();
                dbContext.Company.Remove(_model);
                dbContext.SaveChanges();
                expando.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception exe)
            {
                // Database errors often carry the constraint name on the inner exception, so that
                // message is checked first when there is one.
                if ((exe.InnerException ?? exe).Message.Contains("FK"))
                {
                    expando.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    expando.Message = exe.Message;
                }
            }
            return expando;
        }
    }
}
