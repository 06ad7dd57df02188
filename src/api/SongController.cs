/*
 * Admin API endpoints that save and delete songs. Saving takes a multipart form: the song fields
 * arrive as an encrypted JSON string, and an optional audio file and thumbnail arrive alongside
 * them. Uploaded files are stored first through AdminUtils.SaveFile, and the returned values
 * replace the file fields on the model before the row is inserted or updated. Deleting takes an
 * encrypted Guid string. Both actions check the AppKey header and report errors through the
 * Message property instead of throwing.
 */
using Microsoft.AspNetCore.Mvc;
using AlvoDor.Models;
using SongeetUtils;
using SongeetUtils.Models;
using System.Dynamic;
using System.Linq;

namespace AlvoDor.Controllers.api
{
    [Route("api/[controller]")]
    [ApiController]
    public class SongController : ControllerBase
    {
        private readonly DBContext dbContext;
        public SongController(DBContext context)
        {
            dbContext = context;

        }

        [HttpPost("saveSong")]
        public ExpandoObject SaveSong([FromForm] SaveSongModel files, [FromForm] string request, [FromHeader] string AppKey)
        {
            dynamic dynamicData = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                var decryptData = CryptoJs.Decrypt(request, CryptoJs.key, CryptoJs.iv);
                var model = Newtonsoft.Json.JsonConvert.DeserializeObject<Song>(decryptData);

                // Files are stored before any database work, so the model carries the stored file
                // values into either branch.
                if (files.SongFile != null)
                {
                    model.SongFile = AdminUtils.SaveFile(files.SongFile, "Song");
                }
                if (files.SongThumbnail != null)
                {
                    model.SongThumbnail = AdminUtils.SaveFile(files.SongThumbnail, "Song");
                }
                
                // A SongId that differs from the value AppData.CheckGuid returns for
                // ConstantData.DefaultGuid is treated as an edit. Otherwise the song is inserted
                // under a new key.
                if (model.SongId != AppData.CheckGuid(ConstantData.DefaultGuid))
                {
                    var exist = dbContext.Song.Where(x => x.SongId == model.SongId).First();
                    exist.SongName = model.SongName;
                    exist.CategoryId = model.CategoryId;
                    exist.Status = model.Status;
                    // On edit, the stored file fields change only when a new file was uploaded, so
                    // an edit without files keeps the existing song and thumbnail.
                    if (files.SongFile != null)
                    {
                        exist.SongFile = model.SongFile;
                    }
                    if (files.SongThumbnail != null)
                    {
                        exist.SongThumbnail = model.SongThumbnail;
                    }
                    dbContext.SaveChanges();
                }
                else
                {
                    // The key is assigned here in code rather than by the database, replacing
                    // whatever SongId the client sent.
                    model.SongId = Guid.NewGuid();
                    dbContext.Song.Add(model);
                    dbContext.SaveChanges();
                }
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
            return dynamicData;
        }

        [HttpPost("deleteSong")]
        public ExpandoObject DeleteSong(RequestModel requestModel, [FromHeader(Name = "AppKey")] string AppKey)
        {
            dynamic dynamicData = new ExpandoObject();
            try
            {
                AppData.CheckAppKey(dbContext, AppKey, (byte)AppType.AdminApp);
                var decryptData = CryptoJs.Decrypt(requestModel.request, CryptoJs.key, CryptoJs.iv);
                // The decrypted text must be a Guid string; new Guid throws a FormatException
                // otherwise, and that text is returned as the message.
                var delete = dbContext.Song.Where(x => x.SongId == new Guid(decryptData)).First();
                dbContext.Song.Remove(delete);
                dbContext.SaveChanges();
                dynamicData.Message = ConstantData.SuccessMessage;
            }
            catch (Exception ex)
            {
                // A message containing FK is reported as the song still being referenced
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
