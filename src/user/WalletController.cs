/*
 * Exposes two POST endpoints that read and top up a user's wallet balances. Each first checks the
 * AppKey header against the user app type and, on failure, returns only a message. WalletAmounts
 * decrypts the request payload, deserializes a user and returns that user's three balance fields.
 * AddAmount stores a new wallet row and adds its amount to the user's main balance. Any exception
 * is caught and its text returned as the message inside a dynamic ExpandoObject instead of an HTTP
 * error status.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Models;
using System;
using System.Dynamic;
using System.Linq;

namespace AlvoDor.Controllers.user
{
    [Route("user/[controller]")]
    [ApiController]



    public class WalletController : ControllerBase
    {
        private readonly DBContext dbContext;
        public WalletController(DBContext context)
        {
            dbContext = context;
        }
        [Route("[action]")]
        [HttpPost]

        public ExpandoObject WalletAmounts(RequestModel requestModel, [FromHeader] string AppKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            try
            {

                if (!AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.UserApp))
                {
                    response.Message = ConstantData.invalidAppKey;
                    return response;
                }



                // The request field arrives encrypted and must be decrypted with the shared key
                // and iv before JSON parsing; a bad payload ends in the catch below.
                string decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);

                SongeetUtils.Models.User model = JsonConvert.DeserializeObject<SongeetUtils.Models.User>(decryptData);


                // First throws when no user matches, so an unknown UserId returns the exception
                // text as the message.
                var walletAmounts = (from u1 in dbContext.User
                         where u1.UserId == model.UserId
                         select new
                         {

                             u1.BonusAmount,
                             u1.WinningAmount,
                             u1.MainAmount

                         }).First();

                response.WalletAmounts = walletAmounts;
                response.Message = ConstantData.SuccessMessage;

            }
            catch (Exception Ex)
            {


                response.Message = Ex.Message;
            }

            return response;
        }





        [Route("[action]")]
        [HttpPost]

        public ExpandoObject AddAmount(Wallet requestModel, [FromHeader(Name = "AppKey")] string appKey)
        {
            dynamic response = new System.Dynamic.ExpandoObject();
            try
            {

                if (!AppData.CheckAppKey(dbContext, appKey, (byte)AppType.UserApp))
                {
                    response.Message = ConstantData.invalidAppKey;
                    return response;
                }

                var user = dbContext.User.First(x => x.UserId == requestModel.UserId);
                // The server overwrites any client-sent id, type, date and status, fixing type and
                // status at 1.
                requestModel.WalletId = Guid.NewGuid();
                requestModel.WalletType = 1;
                requestModel.CreatedDate = DateTime.Now;
                requestModel.Status = 1;
                dbContext.Wallet.Add(requestModel);
                user.MainAmount += requestModel.Amount;
                // The wallet row and the MainAmount increase are written by this single
                // SaveChanges call.
                dbContext.SaveChanges();

                response.Message = ConstantData.SuccessMessage;

            }
            catch (Exception Ex)
            {
                // Errors whose text contains FK are reported as a duplicate record.
                if (Ex.Message.Contains("FK"))
                {
                    response.Message = "This record is already exist.";
                }
                else
                {
                    response.Message = Ex.Message;
                }



            }

            return response;
        }

    }
}
