/*
 * Serves the user app's POST endpoints for reading a user, creating or updating one, changing its
 * language and applying a referral code, all through the injected EF Core DBContext. Each action
 * checks the AppKey header with AppData.CheckAppKey before it queries the database. Replies are
 * ExpandoObjects with a Message and, for detail and save, a UserDetail built by AppData.CheckUser.
 * Exceptions are caught and returned as the Message rather than as an error status.
 */
using Microsoft.AspNetCore.Mvc;
using SongeetUtils.Models;
using SongeetUtils;
using SongeetUtils.Commands;
using Microsoft.EntityFrameworkCore;
using System.Dynamic;

namespace AlvoDor.Controllers.user
{
    [Route("user/[controller]")]
    [ApiController]
    public class UserController : ControllerBase
    {
        /// <summary>
        /// One context per controller instance; tracked changes reach the database only when
        /// SaveChanges runs.
        /// </summary>
        private readonly DBContext dbContext;
        public UserController(DBContext context)
        {
            this.dbContext = context;
        }

        [Route("UserDetail")]
        [HttpPost]
        public ExpandoObject UserDetail(User model, [FromHeader] string AppKey)
        {
            dynamic res = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                // The third argument differs from the one passed in ApplyReferralCode; the result
                // is returned as-is under UserDetail.
                res.UserDetail = AppData.CheckUser(dbContext,model.UserId,true);
                res.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                res.Message = ex.Message;
            }

            return res;
        }

        [Route("SaveUser")]
        [HttpPost]
        public ExpandoObject SaveUser(UpdateUserDetailModel obj, [FromHeader] string AppKey)
        {
            dynamic res = new ExpandoObject();
            try
            {
                User model = obj.User;
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                User? user = null;
                // An id equal to the checked DefaultGuid means "create"; any other id loads the
                // existing row, and First throws if none matches, which ends up as the Message.
                if(model.UserId != AppData.CheckGuid(ConstantData.DefaultGuid))
                {
                    user = dbContext.User.Where(x => x.UserId == model.UserId).First();
                }
                else
                {
                    var random = new Random();
                    // The new user's mobile number comes from the OTP row named by OTPId; a
                    // missing row throws here.
                    OTP otp = dbContext.OTP.Where(x => x.OTPId == obj.OTPId).First();
                    // Random.Next(10000, 999999) yields 10000 to 999998, so codes run from
                    // "REF10000" to "REF999998".
                    user = new User
                    {
                        UserId = Guid.NewGuid(),
                        MobileNo = otp.MobileNo,
                        ReferalCode = "REF"+random.Next(10000,999999).ToString(),
                        JoinDate = DateTime.Now,
                        UserStatus = (byte)DataStatus.Active
                    };
                }

                // These fields are overwritten on both paths; other columns of an existing user
                // keep their stored values.
                user.UserName = model.UserName;
                user.Email = model.Email;
                user.DOB = model.DOB;
                user.UpdatedDate = DateTime.Now;

                // Only the new entity needs Add; the loaded one is already tracked, so SaveChanges
                // updates it.
                if (model.UserId == AppData.CheckGuid(ConstantData.DefaultGuid))
                    dbContext.User.Add(user);

                dbContext.SaveChanges();
                // Read back after saving so the reply reflects the stored row.
                res.UserDetail = AppData.CheckUser(dbContext, user.UserId, true);

                res.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // Any message containing "FK" is replaced with fixed text; others pass through
                // unchanged.
                if(ex.Message.Contains("FK"))
                    res.Message = "This user is already exist.";
                else
                    res.Message = ex.Message;
            }

            return res;
        }

        [Route("UpdateLanguage")]
        [HttpPost]
        public ExpandoObject UpdateLanguage(User model, [FromHeader] string AppKey)
        {
            dynamic res = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);

                // Only LanguageId and UpdatedDate change; other fields in the posted model are
                // ignored.
                var user = dbContext.User.Where(x => x.UserId == model.UserId).First();
                user.LanguageId = model.LanguageId;
                user.UpdatedDate = DateTime.Now;
                dbContext.SaveChanges();
                res.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                    res.Message = "This record is already exist.";
                else
                    res.Message = ex.Message;
            }

            return res;
        }

        [Route("ApplyReferralCode")]
        [HttpPost]
        public ExpandoObject ApplyReferralCode(User model, [FromHeader] string AppKey)
        {
            dynamic res = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp);
                var user = dbContext.User.Where(x => x.UserId == model.UserId).First();

                // A referral can be applied once; a set ReferByUserId blocks later attempts.
                if(user.ReferByUserId.HasValue)
                {
                    throw new Exception("Referal is already applied.");
                }

                AppData.CheckUser(dbContext,user.UserId, false);

                // The user's own code is excluded, so self-referral is rejected as invalid; the
                // query runs separately for Any and First.
                var ReferToUsers = dbContext.User.Where(x => x.ReferalCode == model.ReferalCode && x.UserId != user.UserId);
                if (!ReferToUsers.Any())
                {
                    throw new Exception("Invalid Referal Code!!");
                }

                Setting setting = dbContext.Setting.First();
                var ReferToUser = ReferToUsers.First();
                // Saved before the bonus step, so the link persists even when no bonus is paid.
                user.ReferByUserId = ReferToUser.UserId;
                dbContext.SaveChanges();
                // A bonus wallet row is written only when ReferToBonus is positive.
                if (setting.ReferToBonus > 0)
                {
                    var wallet = new Wallet
                    {
                        WalletId = Guid.NewGuid(),
                        Amount = setting.ReferToBonus.Value,
                        Remarks = "Referal Code Applied - " + ReferToUser.ReferalCode,
                        WalletType = 2,
                        PaymentType = 1,
                        ReferByUserId = ReferToUser.UserId,
                        UserId = user.UserId,
                        CreatedDate = DateTime.Now,
                        Status =1
                    };

                    dbContext.Wallet.Add(wallet);
                    dbContext.SaveChanges();


                    // BonusAmount is recomputed as the sum of this user's wallet rows of the same
                    // type, e.g. earlier rows of 50 plus the new 20 give 70.
                    user.BonusAmount = dbContext.Wallet.Where(x => x.UserId == user.UserId && x.WalletType == wallet.WalletType).Sum(x => x.Amount);
                    dbContext.SaveChanges();
                }

                res.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                    res.Message = "This record is already exist.";
                else
                    res.Message = ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Body for SaveUser; OTPId is read only when a new user is created.
        /// </summary>
        public class UpdateUserDetailModel
        {
            public int OTPId { get; set; }
            public User User { get; set; }
        }
    }
}
