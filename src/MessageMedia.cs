/*
 * Builds a media payload of base64 data, file name and MIME type, either from a local file or by
 * downloading a URL. Both paths load the whole content into memory before encoding it. The MIME
 * type comes from the file name's extension through System.Web.MimeMapping, not from the bytes or
 * the response headers. fromUrlOptions and reqOptions are the types of the download's optional
 * argument.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Runtime.Versioning;

namespace ObveTra
{
    public class MessageMedia
    {
        public string mimetype { get; set; }
        public string data { get; set; }
        public string filename { get; set; }

        /// <summary>
        /// Returns a new object and leaves this one unchanged. It contains no await, so it finishes
        /// synchronously, and a missing file throws from ReadAllBytes.
        /// </summary>
        public async Task<MessageMedia> fromFilePath(String filePath)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(filePath);
            String file = Convert.ToBase64String(bytes);
            MessageMedia messageMedia = new MessageMedia();
            messageMedia.data = file;
            messageMedia.filename = Path.GetFileName(filePath);
            // For a path ending in photo.jpg, the name is photo.jpg and the type is looked up from
            // the .jpg extension.
            messageMedia.mimetype = System.Web.MimeMapping.GetMimeMapping(messageMedia.filename);
            return messageMedia;
        }
        public async Task<MessageMedia> fromUrl(string url
            , fromUrlOptions? options = null
            , string OriginalName = ""
        )
        {
            var client = new HttpClient();
            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(url),
                Method = HttpMethod.Get,
            };
            options ??= new fromUrlOptions();
            using (var response = await client.SendAsync(request))
            {
                // A non-success status throws HttpRequestException before any body is read.
                response.EnsureSuccessStatusCode();
                var body = await response.Content.ReadAsStreamAsync();
                
                byte[] bytes;
                using (var memoryStream = new MemoryStream())
                {
                    body.CopyTo(memoryStream);
                    bytes = memoryStream.ToArray();
                }
                var f = Convert.ToBase64String(bytes);

                MessageMedia messageMedia = new MessageMedia();
                messageMedia.data = f;
                
                // The name is the last segment of the URL, so a URL ending in /a/b.png gives
                // b.png. A non-blank OriginalName replaces it, and that replacement name is what
                // the MIME lookup below uses.
                string filename = Path.GetFileName(url);
                if (!string.IsNullOrWhiteSpace(OriginalName))
                    filename = OriginalName;
                messageMedia.filename = filename;

                string mimetype = System.Web.MimeMapping.GetMimeMapping(filename);
                messageMedia.mimetype = mimetype;
                return messageMedia;
            }
        }

    }
    public class fromUrlOptions
    {
        public bool unsafeMime { get; set; }
        public string? filename { get; set; }
        public object? client { get; set; }
        public reqOptions? reqOptions { get; set; }
    }
    public class reqOptions
    {
        public int size { get; set; }
    }
}
