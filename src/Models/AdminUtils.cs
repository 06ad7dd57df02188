/*
 * Both SaveFile overloads turn their input into a byte array: base64 text is decoded, and a form
 * file is copied into memory. They pass it to Write with the folder and an extension. Write names
 * the file with a fresh Guid, so saves do not collide, and returns the URL path the file is served
 * under.
 */
namespace AlvoDor.Models
{
    // Writes uploaded files under the web root, which static files serve.
    public static class AdminUtils
    {
        public static string WebRootPath = "wwwroot";

        public static string SaveFile(string base64, string folder, string extension)
        {
            return Write(Convert.FromBase64String(base64), folder, extension);
        }

        public static string SaveFile(IFormFile file, string folder)
        {
            using var stream = new MemoryStream();
            file.CopyTo(stream);
            return Write(stream.ToArray(), folder, Path.GetExtension(file.FileName));
        }

        private static string Write(byte[] data, string folder, string extension)
        {
            Directory.CreateDirectory(Path.Combine(WebRootPath, folder));
            string path = Path.Combine(folder, Guid.NewGuid() + extension);
            File.WriteAllBytes(Path.Combine(WebRootPath, path), data);
            // Example: folder "Company" with ".jpg" gives "/Company/<guid>.jpg"; any backslash
            // separators from Path.Combine become slashes.
            return "/" + path.Replace('\\', '/');
        }
    }
}
