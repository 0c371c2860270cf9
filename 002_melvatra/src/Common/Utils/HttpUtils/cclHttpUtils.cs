/*
 * Posts to a web API at a base URL through the caller's IHttpClientFactory and returns the body of
 * the response; a response that is not a success is raised as an error with that body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using melvatra.Common.Exceptions;
using Newtonsoft.Json;

namespace melvatra.Common.Utils.HttpUtils
{
    public interface IcclHttpUtils
    {
        Task<String> PostRequest(String _url, Object _body, Dictionary<String, String> _headers);
    }

    public class cclHttpUtils : IcclHttpUtils
    {
        private readonly IHttpClientFactory mClientFactory;
        private readonly String mBaseUrl;

        public cclHttpUtils(IHttpClientFactory _clientFactory, String _baseUrl)
        {
            mClientFactory = _clientFactory;
            mBaseUrl = _baseUrl;
        }

        /// <summary>
        /// The body is sent as it is when it is already HTTP content, otherwise as JSON.
        /// </summary>
        public async Task<String> PostRequest(String _url, Object _body, Dictionary<String, String> _headers)
        {
            HttpClient client = mClientFactory.CreateClient();
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, mBaseUrl.TrimEnd('/') + _url);
            request.Content = _body as HttpContent ?? new StringContent(JsonConvert.SerializeObject(_body), Encoding.UTF8, "application/json");
            foreach (KeyValuePair<String, String> header in _headers)
                request.Headers.Add(header.Key, header.Value);

            HttpResponseMessage response = await client.SendAsync(request);
            String content = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new CustomInternalException(CustomInternalException.ERR_HTTP_REQUEST_POST, content);
            return content;
        }
    }
}
