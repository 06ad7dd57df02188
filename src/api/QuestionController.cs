/*
 * Admin API endpoints that create, update and delete quiz questions and their answer options. Each
 * action first checks the AppKey header against the admin app type. It then decrypts the request
 * with CryptoJs and works on the DBContext injected into the controller. A save runs inside one
 * database transaction that covers the question row and every option row, and it is rolled back
 * unless every step reaches the commit. Errors are not thrown to the caller; they come back as the
 * Message property of the returned dynamic object.
 */
using Microsoft.AspNetCore.Mvc;
using AlvoDor.Models;
using SongeetUtils;
using System.Dynamic;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class QuestionController : ControllerBase
    {
        private readonly DBContext dbContext;
        public QuestionController(DBContext context)
        {
            dbContext = context;

        }

        [HttpPost("saveQuestion")]
        public ExpandoObject SaveQuestion(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic dynamicData = new ExpandoObject();
            // The transaction is opened before the key check, so the finally block can roll it
            // back on any failure, including a rejected key.
            var transaction = dbContext.Database.BeginTransaction();
            // Set only after Commit succeeds; the finally block reads it to decide whether to roll
            // back.
            var flag = false;
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                var request = Newtonsoft.Json.JsonConvert.DeserializeObject<SaveQuestionModel>(decryptData);


                // A positive QuestionId means edit, and zero or less means insert. On edit, First
                // throws if the id is not stored, which goes to the catch and triggers the
                // rollback.
                if (request.Question.QuestionId > 0)
                {
                    var exist = dbContext.Question.Where(x => x.QuestionId == request.Question.QuestionId).First();
                    exist.SongId = request.Question.SongId;
                    exist.LanguageId = request.Question.LanguageId;
                    exist.QuestionDescription = request.Question.QuestionDescription;
                    exist.Duration = request.Question.Duration;
                    exist.Status = request.Question.Status;
                    dbContext.SaveChanges();
                    var ids = request.QuestionOptionList.Select(y => y.QuestionOptionId);
                    // Stored options of this question whose ids are absent from the submitted list
                    // are deleted, so the list is treated as the full set. New options carry id 0,
                    // which matches no stored row, so they keep no existing option alive.
                    dbContext.QuestionOption.RemoveRange(dbContext.QuestionOption.Where(x => x.QuestionId == exist.QuestionId && !ids.Contains(x.QuestionOptionId)));
                    dbContext.SaveChanges();
                }
                else
                {
                    // After SaveChanges, the key generated by the database is present on
                    // request.Question, which the stamping step below relies on.
                    dbContext.Question.Add(request.Question);
                    dbContext.SaveChanges();
                }

                // Options are stamped with the question id in both branches; for example, a new
                // question saved with id 57 gives every option QuestionId 57.
                request.QuestionOptionList.ForEach(x =>
                {
                    x.QuestionId = request.Question.QuestionId;
                });

                // Only options with id 0 are inserted; positive ids are handled by the update loop
                // below.
                dbContext.QuestionOption.AddRange(request.QuestionOptionList.Where(x => x.QuestionOptionId == 0));
                dbContext.SaveChanges();



                // Each existing option is updated and saved one at a time; an id that is not
                // stored makes First throw, which aborts the whole save.
                request.QuestionOptionList.Where(x => x.QuestionOptionId > 0).ToList().ForEach(x =>
                {
                    var exist = dbContext.QuestionOption.Where(x1 => x1.QuestionOptionId == x.QuestionOptionId).First();
                    exist.QuestionId = x.QuestionId;
                    exist.OptionDetail = x.OptionDetail;
                    exist.IsTrue = x.IsTrue;
                    dbContext.SaveChanges();
                });

                transaction.Commit();
                flag = true;
                dynamicData.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // A message containing IX is reported as a duplicate record, and any other message
                // is returned as is.
                if (ex.Message.Contains("IX"))
                {
                    dynamicData.Message = "This record is already exist";
                }
                else
                {
                    dynamicData.Message = ex.Message;
                }
            }
            finally
            {
                if (!flag)
                {
                    transaction.Rollback();
                }
            }
            return dynamicData;
        }


        [HttpPost("deleteQuestion")]
        public ExpandoObject DeleteQuestion(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic dynamicData = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                // The decrypted text must be a bare numeric question id. A non-numeric value or an
                // unknown id throws, and the exception text is returned as the message.
                var delete = dbContext.Question.Where(x => x.QuestionId == Convert.ToInt32(decryptData)).First();
                dbContext.Question.Remove(delete);
                dbContext.SaveChanges();
                dynamicData.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // A message containing FK is reported as the question still being referenced
                // elsewhere.
                if (ex.Message.Contains("FK"))
                {
                    dynamicData.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    dynamicData.Message = ex.Message;
                }
            }
            return dynamicData;
        }


    }
}
