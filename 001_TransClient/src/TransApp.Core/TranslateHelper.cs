/*
 * Two static helpers. One checks text for Chinese characters with a regex. The other posts WAV
 * bytes with a bearer token to the gateway's audio endpoint and returns the "text" field of the
 * JSON reply.
 */
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using TransApp.Core.Service.impl;

namespace TransApp.Core
{
    public static class TranslateHelper
    {
        /// <summary>
        /// One client is shared by every call, and its 120-second timeout covers sending the audio
        /// and reading the reply.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };

        //是否包含中文
        public static bool ContainsChinese(string text)
        {
            // Matches only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF; characters in
            // extension blocks are not counted.
            return !string.IsNullOrEmpty(text) && Regex.IsMatch(text, @"[\u4e00-\u9fff]");
        }

        //语音转文字：wav 发到 AI 网关
        public static async Task<string> AudioToText(string token, byte[] wav)
        {
            var req = new HttpRequestMessage(HttpMethod.Post, OpenAiService.AiGateway + "/api/v1/audio");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new ByteArrayContent(wav);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            using var response = await _httpClient.SendAsync(req);
            var body = await response.Content.ReadAsStringAsync();
            // A failure status throws with the status code, reason and body.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"Request failed: {(int)response.StatusCode} {response.ReasonPhrase}\n{body}");
            }
            // When the "text" field is missing, an empty string is returned.
            return JObject.Parse(body)["text"]?.ToString() ?? string.Empty;
        }
    }
}
