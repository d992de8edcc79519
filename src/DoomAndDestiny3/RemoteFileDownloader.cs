/*
 * Downloads a URL's body as text through one HttpClient created per instance, returning an empty
 * string instead of the body when the status is not successful or any exception is thrown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace DoomAndDestiny3
{
    internal class RemoteFileDownloader
    {
        HttpClient _httpClient;
        HttpClientHandler clientHandler = new HttpClientHandler();

        public RemoteFileDownloader()
        {
            _httpClient = new HttpClient(clientHandler);
        }


        public async Task<string> DownloadFileAsString(string fileUrl)
        {
            try
            {
                HttpResponseMessage response = _httpClient.GetAsync(fileUrl).Result;
                if (response.IsSuccessStatusCode)
                {

                    return await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception ex)
            {
            }
            // Callers cannot tell a failed status or caught exception from a genuinely empty body.
            return string.Empty;
        }

    }
}
