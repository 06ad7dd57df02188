/*
 * Exposes three POST endpoints under user/OTP for the user app: issuing or reusing a one-time
 * password record for a mobile number, verifying a submitted password against that record, and
 * changing a user's language. Each action first passes the AppKey header to AppData.CheckAppKey,
 * then reads and saves through the injected DBContext. Each returns an ExpandoObject whose Message
 * holds either the success text or the text of a caught exception. Clients call sendOTP first,
 * then pass its OTPId back to OTPVerification.
 */
using Microsoft.AspNetCore.Mvc;
using SongeetUtils;
using SongeetUtils.Models;
using System.Dynamic;

namespace AlvoDor.Controllers.user
{
    [Route("user/[controller]")]
    [ApiController]
    public class OTPController : ControllerBase
    {
        private readonly DBContext dbContext;
        public OTPController(DBContext context)
        {
            dbContext = context;
        }

        [Route("sendOTP")]
        [HttpPost]
        public ExpandoObject SendOTP(OTP model, [FromHeader] string AppKey)
        {
            dynamic reponseObj = new ExpandoObject();

            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                var user = dbContext.User.Where(x => x.MobileNo == model.MobileNo);
                // CheckUser runs only when the number already belongs to a user; unknown numbers
                // still get an OTP record.
                if (user.Any())
                {
                    AppData.CheckUser(dbContext, user.First().UserId, false);
                }
                OTP mOTP = null;
                // A positive OTPId reuses the stored record and creates nothing new; First throws
                // when no row has that id, and the catch returns its message.
                if (model.OTPId > 0)
                {
                    mOTP = dbContext.OTP.First(x => x.OTPId == model.OTPId);
                }
                else
                {
                    string otp = "1234";
                    mOTP = new OTP()
                    {
                        CreatedDate = DateTime.Now,
                        IsActive = true,
                        MobileNo = model.MobileNo,
                        OneTimePassword = otp
                    };
                    dbContext.OTP.Add(mOTP);
                    // Saving here fills the generated OTPId that the response returns.
                    dbContext.SaveChanges();
                }
                reponseObj.OTPId = mOTP.OTPId;
                reponseObj.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception e)
            {
                // Failures come back as a normal response with the exception text in Message, so
                // callers must check Message rather than the status code.
                reponseObj.Message = e.Message;
            }
            return reponseObj;
        }

        [Route("OTPVerification")]
        [HttpPost]
        public ExpandoObject OTPVerification(OTP model, [FromHeader] string AppKey)
        {
            dynamic reponseObj = new ExpandoObject();

            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                var otps = dbContext.OTP.First(x => x.OTPId == model.OTPId);
                if (otps.IsActive == false)
                {
                    throw new Exception("This OTP is expired !!");
                }
                if (otps.OneTimePassword != model.OneTimePassword)
                {
                    throw new Exception("Incorrect OTP !!");
                }
                // The record is deactivated and saved before the age check, so an old code is
                // still used up; a retry then fails on the IsActive check instead.
                otps.IsActive = false;
                otps.UpdatedDate = DateTime.Now;
                dbContext.SaveChanges();

                // Example: a record created at 10:00 passes until 10:10, and at 10:11 this throws.
                if (otps.CreatedDate.AddMinutes(10) < DateTime.Now)
                {
                    throw new Exception("This OTP is expired !!");
                }
                var user = dbContext.User.Where(x => x.MobileNo == otps.MobileNo);
                // UserDetail is set only for a known number; otherwise the response carries just
                // Message.
                if (user.Any())
                {
                    reponseObj.UserDetail = AppData.CheckUser(dbContext, user.First().UserId, true);
                }
                reponseObj.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception e)
            {
                // Any exception whose message contains "FK" is reported with this fixed text
                // instead of its own.
                if (e.Message.Contains("FK"))
                {
                    reponseObj.Message = "This record is already exist.";
                }
                else
                {
                    reponseObj.Message = e.Message;
                }
            }
            return reponseObj;
        }

        [Route("UpdateLanguage")]
        [HttpPost]
        public ExpandoObject UpdateLanguage(SongeetUtils.Models.User model, [FromHeader] string AppKey)
        {
            dynamic reponseObj = new ExpandoObject();

            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                // First throws when UserId matches no user, and the catch returns that message.
                var updateUser = dbContext.User.Where(x => x.UserId == model.UserId).First();
                updateUser.LanguageId = model.LanguageId;
                updateUser.UpdatedDate = DateTime.Now;
                dbContext.SaveChanges();
                reponseObj.Message = SongeetUtils.ConstantData.SuccessMessage;
            }
            catch (Exception e)
            {
                if (e.Message.Contains("FK"))
                {
                    reponseObj.Message = "This record is already exist.";
                }
                else
                {
                    reponseObj.Message = e.Message;
                }
            }
            return reponseObj;
        }
    }
}
