/*
 * Builds the web API host with controllers and a DBContext on the PostgreSQL connection string
 * named DBContext. It creates the schema on start, serves uploaded files from wwwroot under the
 * content root, then maps the controller routes.
 */
using AlvoDor.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using SongeetUtils;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddDbContext<DBContext>(options => options.UseNpgsql(builder.Configuration.GetConnectionString("DBContext")));

var app = builder.Build();
using (var scope = app.Services.CreateScope())
{
    // EnsureCreated makes the tables only for a database that has none; it never alters an
    // existing schema.
    scope.ServiceProvider.GetRequiredService<DBContext>().Database.EnsureCreated();
}
// Files written by AdminUtils.SaveFile are served from here.
AdminUtils.WebRootPath = Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "wwwroot")).FullName;
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(AdminUtils.WebRootPath) });
app.MapControllers();
app.Run();
