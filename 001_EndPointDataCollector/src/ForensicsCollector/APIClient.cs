using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace ForensicsCollector
{
    /// <summary>
    /// The answer of a synchronous Call: Raw is the body as received, Result the same body when the
    /// call succeeded.
    /// </summary>
    public class ApiResult
    {
        public bool Success { get; set; }
        public string Result { get; set; }
        public string Raw { get; set; }
    }

    /// <summary>
    /// The one client through which the jobs talk to the server, over HTTP with JSON bodies.
    /// </summary>
    public class APIClient
    {
        static readonly HttpClient http = new HttpClient();

        private readonly string url;

        public APIClient(string url)
        {
            this.url = url;
        }

        /// <summary>Posts the body and returns the server's answer.</summary>
        public ApiResult Call(JObject body)
        {
            var result = new ApiResult();
            try
            {
                using (var response = http.PostAsync(url, Content(body)).GetAwaiter().GetResult())
                {
                    result.Raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    result.Success = response.IsSuccessStatusCode;
                    if (result.Success)
                    {
                        result.Result = result.Raw;
                    }
                }
            }
            catch (Exception e)
            {
                result.Success = false;
                result.Raw = e.Message;
            }
            return result;
        }

        /// <summary>Posts the body; the parsed answer, or null when the call failed.</summary>
        public static async Task<JToken> POST(string url, JObject body)
        {
            try
            {
                using (var response = await http.PostAsync(url, Content(body)))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    string text = await response.Content.ReadAsStringAsync();
                    try
                    {
                        return JToken.Parse(text);
                    }
                    catch
                    {
                        return new JValue(text);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>The body of a GET, or null when it failed.</summary>
        public static string DownloadString(string url)
        {
            try
            {
                return http.GetStringAsync(url).GetAwaiter().GetResult();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Posts the body and returns the file it answers with, base64 encoded; null when it failed.</summary>
        public static async Task<string> POSTDownloadFile(string url, JObject body)
        {
            try
            {
                using (var response = await http.PostAsync(url, Content(body)))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    return Convert.ToBase64String(await response.Content.ReadAsByteArrayAsync());
                }
            }
            catch
            {
                return null;
            }
        }

        private static StringContent Content(JObject body)
        {
            return new StringContent(body?.ToString(Formatting.None) ?? "{}", Encoding.UTF8, "application/json");
        }
    }
}
