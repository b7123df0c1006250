/*
 * Produces the same base64, name and MIME payload as MessageMedia, with a synchronous file reader
 * and an asynchronous URL reader that has no name override. Static helpers convert between base64
 * text and files or URLs, and they open a folder in Windows Explorer. The folder opener relies on
 * a string extension that makes sure the path ends in a backslash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Web;

namespace ObveTra
{
    public class MessageMediaShared
    {
        public string mimetype { get; set; }
        public string data { get; set; }
        public string filename { get; set; }

        /// <summary>
        /// Follows the same steps as the file reader in MessageMedia but returns directly, and a
        /// missing file throws.
        /// </summary>
        public MessageMediaShared fromFilePathShared(String filePath)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            String file = Convert.ToBase64String(bytes);
            MessageMediaShared messageMedia = new MessageMediaShared();
            messageMedia.data = file;
            messageMedia.filename = Path.GetFileName(filePath);
            messageMedia.mimetype = System.Web.MimeMapping.GetMimeMapping(messageMedia.filename);
            return messageMedia;
        }
        public async Task<MessageMediaShared> fromUrlShared(string url
            , fromUrlOptionsShared? options = null
        )
        {
            var client = new HttpClient();
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(url),
                Method = HttpMethod.Get,
            };
            options ??= new fromUrlOptionsShared();
            using (var response = await client.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStreamAsync();

                byte[] bytes;
                using (var memoryStream = new MemoryStream())
                {
                    body.CopyTo(memoryStream);
                    bytes = memoryStream.ToArray();
                }
                var f = Convert.ToBase64String(bytes);


                MessageMediaShared messageMedia = new MessageMediaShared();
                messageMedia.data = f;
                // The name always comes from the URL's last segment because this method has no
                // override parameter.
                messageMedia.filename = Path.GetFileName(url);
                string mimetype = System.Web.MimeMapping.GetMimeMapping(messageMedia.filename);
                messageMedia.mimetype = mimetype;
                return messageMedia;
            }
        }

    }

    public static class FileFolderHelpers
    {

        public static void OpenDir(string dir)
        {
            // Starts explorer.exe with the folder path after giving it a trailing backslash. A
            // null dir throws inside the extension call.
            Process.Start("explorer.exe", dir.TambahBackslash());
        }
        /// <summary>
        /// A missing file returns an empty string, and so does an empty existing file, since zero
        /// bytes encode to an empty string.
        /// </summary>
        public static string GetBase64FromFile(string path)
        {
            if (File.Exists(path))
            {
                var data = File.ReadAllBytes(path);
                return Convert.ToBase64String(data);
            }
            return "";
        }

        /// <summary>
        /// Invalid base64 and write errors both end in false, with the exception caught. A file
        /// that already exists at path is overwritten.
        /// </summary>
        public static bool SaveBase64ToFile(string b64Str, string path)
        {
            try
            {
                byte[] stringToBytes = System.Convert.FromBase64String(b64Str);
                File.WriteAllBytes(path, stringToBytes);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Copies the whole download into memory and then encodes it. A non-success status throws
        /// from GetStreamAsync.
        /// </summary>
        public static async Task<string> GetBase64FromUrlAsync(string url)
        {
            var client = new HttpClient();
            var f = await client.GetStreamAsync(url);
            if (f == null)
                return "";
            MemoryStream ms;
            byte[] bytes;
            using (ms = new MemoryStream())
            {
                f.CopyTo(ms);
                bytes = ms.ToArray();
            }
            return System.Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Appends a backslash only when one is missing, so C:\data becomes C:\data\, C:\data\ is
        /// returned unchanged, and an empty string becomes a single backslash.
        /// </summary>
        public static string TambahBackslash(this string input)
        {
            if (!input.EndsWith("\\"))
            {
                input += @"\";
            }
            return input;
        }

    }
    /// <summary>
    /// These option types mirror fromUrlOptions and reqOptions for the shared URL reader.
    /// </summary>
    public class fromUrlOptionsShared
    {
        public bool unsafeMime { get; set; }
        public string? filename { get; set; }
        public object? client { get; set; }
        public reqOptionsShared? reqOptions { get; set; }
    }
    public class reqOptionsShared
    {
        public int size { get; set; }
    }
}
