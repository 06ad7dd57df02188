/*
 * Provides three admin-only POST endpoints that list, create or update, and delete offer type
 * records through the injected database context. Each action first checks the AppKey header
 * against the admin app type, then reads or changes the OfferType set. Each returns a dynamic
 * object whose Message holds either the success text or the text of an exception caught inside the
 * action, so those errors come back in the response body.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using SongeetUtils;
using SongeetUtils.Models;
using System;
using System.Dynamic;
using System.Linq;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class OfferTypeController : ControllerBase
    {
        /// <summary>
        /// Injected per controller instance and shared by all three actions.
        /// </summary>
        private readonly DBContext dbContext;
        public OfferTypeController(SongeetUtils.DBContext context)
        {
            this.dbContext = context;
        }

        /// <summary>
        /// APi For OfferTypeList
        /// </summary>
        /// <param name="model">OfferType Model.</param>
        /// <param name="AppKey">AppKey is mandatory</param>
        /// <returns></returns>
        [Route("OfferTypeList"), HttpPost]
        public ExpandoObject OfferTypeList(OfferType model,[FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic responce = new ExpandoObject();
            try
            {
                // Runs before any data access; if it throws, its message is returned and no query
                // runs.
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                // Zero works as a wildcard for each filter: Status 0 with OfferTypeId 5 returns
                // only id 5 in any status, and both 0 return every row ordered by id.
                var data = dbContext.OfferType.Where(s1 => (model.Status == 0 || s1.Status == model.Status) && (model.OfferTypeId == 0 || s1.OfferTypeId == model.OfferTypeId)).OrderBy(s1 => s1.OfferTypeId)
                    .Select(s1 => new { s1.OfferTypeId, s1.OfferTypeName, s1.Status }).ToList();
                responce.OfferTypeList = data;
                responce.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                responce.Message = ex.Message;
            }
            return responce;
        }


        /// <summary>
        /// APi For Save OfferType
        /// </summary>
        /// <param name="model">OfferType Model.</param>
        /// <param name="AppKey">AppKey is mandatory</param>
        /// <returns></returns>
        [Route("SaveOfferType"), HttpPost]
        public ExpandoObject SaveOfferType(OfferType model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic responce = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                var offertype = new OfferType();
                // An id above zero means update; First throws when no row has that id, and that
                // exception's message is returned instead of success.
                if (model.OfferTypeId > 0)
                {
                    offertype = dbContext.OfferType.Where(x => x.OfferTypeId == model.OfferTypeId).First();
                }
                offertype.OfferTypeName = model.OfferTypeName;
                offertype.Status = model.Status;
                // Only a new entity still has id 0 here, so only it is added; a loaded entity is
                // already tracked and SaveChanges writes its changes.
                if (offertype.OfferTypeId == 0)
                {
                    dbContext.OfferType.Add(offertype);
                }
                dbContext.SaveChanges();
                responce.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // A message containing "FK" is mapped to a fixed text; any other message is passed
                // through unchanged.
                if (ex.Message.Contains("FK"))
                {
                    responce.Message = "This record is already exist.";
                }
                else
                {
                    responce.Message = ex.Message;
                }
            }
            return responce;
        }


        /// <summary>
        /// APi For Delete OfferType
        /// </summary>
        /// <param name="model">OfferType Model.</param>
        /// <param name="AppKey">AppKey is mandatory</param>
        /// <returns></returns>
        [Route("DeleteOfferType"), HttpPost]
        public ExpandoObject DeleteOfferType(OfferType model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic responce = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);

                // First throws when the id is not found, so deleting an unknown id returns that
                // exception's message.
                var offertype = dbContext.OfferType.Where(x => x.OfferTypeId == model.OfferTypeId).First();
                dbContext.OfferType.Remove(offertype);

                dbContext.SaveChanges();
                responce.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // A message containing "FK" is reported as the row still being referenced
                // elsewhere.
                if (ex.Message.Contains("FK"))
                {
                    responce.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    responce.Message = ex.Message;
                }
            }
            return responce;
        }
    }
}
