using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ChatManagerShared;
using Serilog;

namespace ObveTra
{
    public class ApiHelper
    {
        #region uploadMyNoboxmy
        /// <summary>
        /// Posts {"media":{mimetype,data,filename}} to resource and returns the response's Data
        /// re-serialized as JSON. Every failure returns "": no cookie, a status other than 200,
        /// IsError, or an exception. Step records how far it got, for the error line.
        /// </summary>
        public async Task<string> Base64ToMyObsalinFileAsync(string resource, string mimetype, string data, string filename, bool CheckAccessDenied = true)
        {
            int Step = 0;
            string Hasil = "";
            try
            {
                Step = 1;
                // This line also throws, and the exception is caught, when ChatM.ApiSession has
                // not been set.
                if (string.IsNullOrEmpty(ChatM.ApiSession.Cookie))
                {
                    Console.WriteLine("Unauthorized. Please login first.", "Error");
                    return Hasil;
                }
                Step = 2;
                // Request setup is done on the session returned by Clone() and on its client.
                ApiSession session = ChatM.ApiSession.Clone();
                RestClient client = session.client;
                RestRequest request = new RestRequest(resource, Method.Post);
                UploadFileToMyObsalinRequest upload = new UploadFileToMyObsalinRequest();
                upload.filename = filename;
                upload.data = data;
                upload.mimetype = mimetype;
                Dictionary<string, object> requestMedia = new Dictionary<string, object>();
                requestMedia.Add("media", upload);
                string body = JsonConvert.SerializeObject(requestMedia);
                request.AddJsonBody(body);
                session.SetRequestTambahan(request);
                Step = 3;
                RestResponse<UploadFileToMyObsalinResponse> response = await client.ExecuteAsync<UploadFileToMyObsalinResponse>(request);
                Step = 4;
                // Any other status, or an incomplete response, leaves Hasil empty with nothing
                // written.
                if (response.StatusCode == HttpStatusCode.OK && response.ResponseStatus == ResponseStatus.Completed)
                {
                    // The body is parsed again here from Content. An empty Content gives null, and
                    // the null access is caught as step 4.
                    UploadFileToMyObsalinResponse jsonResponse = JsonConvert.DeserializeObject<UploadFileToMyObsalinResponse>(response.Content);
                    if (!jsonResponse.IsError)
                    {
                        Hasil = JsonConvert.SerializeObject(jsonResponse.Data);
                    }
                    else
                    {
                        Console.WriteLine(jsonResponse.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Base64ToMyObsalinFileAsync step {Step}: {ex.Message}", "Error");
            }
            return Hasil;
        }
        #endregion


        public class UploadFileToMyObsalinResponse
        {
            public bool IsError { get; set; }
            public string Error { get; set; }
            public Object Data { get; set; }
        }

        public class UploadFileToMyObsalinRequest
        {
            public string mimetype { get; set; }
            public string data { get; set; }
            public string filename { get; set; }
        }

    }
}
