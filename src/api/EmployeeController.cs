/*
 * Serves an admin API over the Employee table: a filtered list, create-or-update, delete, login
 * with an audit record, and password change. Each action first passes an AppKey to
 * AppData.CheckAppKey with the admin app type, then reads and writes through the injected context.
 * The AppKey comes from a header, or from a field of the login and password models. Each action
 * returns an ExpandoObject whose Message holds ConstantData.SuccessMessage, or the message of a
 * caught exception. The list and login actions also attach their data to that object.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Models;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class EmployeeController : ControllerBase
    {
        /// <summary>
        /// Injected context shared by the actions; one SaveChanges commits every change tracked
        /// earlier in the same action.
        /// </summary>
        private readonly DBContext dbContext;
        public EmployeeController(DBContext context)
        {
            dbContext = context;
        }

        [Route("GetEmployeeList")]
        [HttpPost]
        public ExpandoObject GetEmployeeList(Employee model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic returnValue = new ExpandoObject();

            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);

                // A zero Status or EmployeeId in the model turns that filter off. For example,
                // Status 1 with EmployeeId 0 returns every employee with status 1, ordered by id.
                // Only the id, name and status are projected.
                var result = dbContext.Employee
                    .Where(s1 => (model.Status.Equals(0) || s1.Status == model.Status)
                            && (model.EmployeeId.Equals(0) || s1.EmployeeId == model.EmployeeId))
                    .OrderBy(s1 => s1.EmployeeId)
                    .Select(s1 => new
                    {
                        s1.EmployeeId,
                        s1.EmployeeName,
                        s1.Status
                    }).ToList();

                returnValue.EmployeeList = result;
                returnValue.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {
                returnValue.Message = ex.Message;

            }

            return returnValue;
        }

        [Route("SaveEmployee")]
        [HttpPost]
        public ExpandoObject SaveEmployee(Employee model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic returnValue = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);

                // An EmployeeId above zero means update, and First throws if no row has that id;
                // that exception's message is returned. Zero or a negative id keeps the new,
                // untracked entity, so the request inserts.
                Employee _model = new Employee();
                if (model.EmployeeId > 0)
                {
                    _model = dbContext.Employee.Where(x => x.EmployeeId == model.EmployeeId).First();
                }

                // Only name and status are copied, so other columns of an existing row keep their
                // stored values.
                _model.EmployeeName = model.EmployeeName;
                _model.Status = model.Status;

                // A fetched entity is already tracked, so only a new one, whose id is still 0,
                // needs Add. SaveChanges then issues either an update or an insert.
                if (_model.EmployeeId == 0)
                {
                    dbContext.Employee.Add(_model);
                }

                dbContext.SaveChanges();
                returnValue.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {

                // Exception messages containing "FK" are replaced with a fixed text; any other
                // message is passed through unchanged.
                if (ex.Message.Contains("FK"))
                {
                    returnValue.Message = "This record is already exist.";
                }
                else
                {
                    returnValue.Message = ex.Message;
                }
            }        

            return returnValue;
        }

        [Route("DeleteEmployee")]
        [HttpPost]
        public ExpandoObject DeleteEmployee(Employee model, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic returnValue = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                // First throws when no employee has this id, and that message becomes the returned
                // Message.
                Employee _model = dbContext.Employee.Where(x => x.EmployeeId == model.EmployeeId).First();
                dbContext.Employee.Remove(_model);
                dbContext.SaveChanges();
                returnValue.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                {
                    returnValue.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    returnValue.Message = ex.Message;
                }
            }

            return returnValue;
        }

        [Route("EmployeeLogin")]
        [HttpPost]
        public ExpandoObject EmployeeLogin(LoginModel model)
        {
            dynamic returnValue = new ExpandoObject();

            // Created before the try so the catch block can still save it with whatever
            // LoginResult was reached.
            LoginLog loginLog = new LoginLog();
            try
            {
                AppData.CheckAppKey(dbContext, model.AppKey, (byte)AppType.AdminApp);

                loginLog.IPAddress = model.LoginLog.IPAddress;
                loginLog.LoginDevice = model.LoginLog.LoginDevice;
                loginLog.ReferrerUrl = model.LoginLog.ReferrerUrl;
                loginLog.ClientBrowser = model.LoginLog.ClientBrowser;
                loginLog.UserId = model.UserId;
                loginLog.LoginTime = DateTime.Now;
                loginLog.LastUpdatedOn = DateTime.Now;
                // LoginResult codes set below: 1 before the checks, 2 for an unknown user id, 3
                // for status 2, 4 for a password mismatch, 5 for success. All three failures
                // return the same text to the caller.
                loginLog.LoginResult = 1;


                // This count guards the First below, which would otherwise throw on an unknown
                // user id.
                int recordCount = dbContext.Employee.Where(e1 => e1.UserId == model.UserId).Count();

                if (recordCount <= 0)
                {
                    loginLog.LoginResult = 2;                   
                    throw new Exception("Invalid User Id or Password");
                }

                Employee employeeLogin = dbContext.Employee.Where(e1 => e1.UserId == model.UserId).First();

                if (employeeLogin.Status == 2)
                {
                    loginLog.LoginResult = 3;
                    throw new Exception("Invalid User Id or Password");
                }

                // The submitted password is encrypted with the login key and compared to the
                // stored value; the stored value is not decrypted.
                if (employeeLogin.LoginPassword != Crypto.Encrypt(model.Password, Crypto.GetLoginKey()))
                {
                    loginLog.LoginResult = 4;
                    throw new Exception("Invalid User Id or Password");
                }
                
                loginLog.LoginResult = 5;

                // Re-queried by EmployeeId to project only the profile fields sent back, leaving
                // LoginPassword out.
                returnValue.UserDetail = dbContext.Employee.Where(e1 => e1.EmployeeId == employeeLogin.EmployeeId)
                    .Select(e1 => new
                    {
                        e1.EmployeeId,
                        e1.EmployeeName,
                        e1.UserId,
                        e1.FullAddress,
                        e1.EmployeeCode,
                        e1.MobileNo,
                        e1.AlternateNo,
                        e1.Email,
                        e1.EmployeePhoto,
                        e1.EmployeeType
                    }).First();

                dbContext.LoginLog.Add(loginLog);
                dbContext.SaveChanges();
                returnValue.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {
                // Failed attempts are logged as well. An exception thrown by this SaveChanges is
                // not caught inside the action.
                dbContext.LoginLog.Add(loginLog);
                dbContext.SaveChanges();
                returnValue.Message = ex.Message;
            }

            return returnValue;
        }

        [Route("ChangePassword")]
        [HttpPost]
        public ExpandoObject ChangePassword(ChangePasswordModel model)
        {
            dynamic returnValue = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, model.AppKey, (byte)AppType.AdminApp);

                // First throws for an unknown EmployeeId. The current password is then checked the
                // same way as at login before the new one is stored.
                Employee _model = dbContext.Employee.Where(x => x.EmployeeId == model.EmployeeId).First();

                if (Crypto.Encrypt(model.CurrentPassword, Crypto.GetLoginKey()) != _model.LoginPassword)
                {
                    throw new Exception("Invalid Current password!!");
                }

                // The entity is tracked from the query above, so SaveChanges alone persists the
                // new encrypted value.
                _model.LoginPassword = Crypto.Encrypt(model.NewPassword, Crypto.GetLoginKey());
                dbContext.SaveChanges();
                returnValue.Message = ConstantData.SuccessMessage;

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("FK"))
                {
                    returnValue.Message = "This record is in use.so can't delete.";
                }
                else
                {
                    returnValue.Message = ex.Message;
                }
            }           

            return returnValue;
        }
    }
}
