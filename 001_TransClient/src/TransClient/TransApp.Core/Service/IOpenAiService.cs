/*
 * Storage for chat model configurations, by ObjectId or by user id, including bulk removal of the
 * built-in ones. Also offers completion calls that return either one string or a stream.
 */
using LiteDB;
using TransApp.Core.Models;
using TransApp.Core.Service.impl;

namespace TransApp.Core.Service
{
    public interface IOpenAiService
    {
        void RemoveAllBuildIn();
        void AddOpenAiChat(OpenAiChatModel model);
        void UpdateOpenAiChat(OpenAiChatModel model);
        void DeleteOpenAiChat(ObjectId id);
        OpenAiChatModel? GetOpenAiChat(ObjectId id);
        List<OpenAiChatModel> ListOpenAiChat(string userid);
        Task<string> CompletionJson(string token, OpenaiData openaiData);
        IAsyncEnumerable<string> Completion(string url, string token, OpenaiData openaiData);
    }
}
