/*
 * Provides repository-backed create, read, update and delete for stored access tokens, plus
 * lookups by user name, by ID and by most recent update. Ping measures the round-trip time of an
 * empty POST request to a URL, using the shared certificate check.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using RestSharp;
using TransApp.Core.Models;
using TransApp.Core.NoSQL;
using TransApp.Core.Utils;

namespace TransApp.Core.Service.impl
{
    public class AccessTokenService : IAccessTokenService
    {
       private Repository<AccessTokenModel> repository = new Repository<AccessTokenModel>();
   
        public AccessTokenService() {
            
        }

        /// <summary>
        /// Returns the ID of the token with the latest LastUpdateTime, or null when none are
        /// stored. GetList is called twice: once for the count and once for the sort.
        /// </summary>
        public string GetIdByLastUpdateTime() 
        {
            if (repository.GetList().Count>0)
                return repository.GetList().OrderByDescending(p => p.LastUpdateTime).First().ID;
            return null;
        }
        public AccessTokenModel GetAccessTokenModel(string UserName)
        {
            // When several tokens share a user name, only the first match is returned; null is
            // returned if there is none.
            return repository.Find(p => p.UserName == UserName).FirstOrDefault();
        }
        public AccessTokenModel GetAccessTokenModelById(string id) 
        {
            return repository.FindByID(id);

        }

        public List<AccessTokenModel> GetAccessTokenModelList()
        {
            return repository.GetList().ToList();
        }

        public void AddAccessToken(AccessTokenModel model)
        {
            repository.Add(model);
        }

        public void DeleteAccessToken(AccessTokenModel model)
        {
            repository.Delete(model);
        }

        public void UpdateAccessToken(AccessTokenModel model)
        {
            repository.Update(model);
        }
    
        public async Task<int> Ping(string url)
        {
            // Elapsed time is measured with DateTime.Now around the whole request, so it includes
            // client setup in ExecuteAsync as well as network time.
            var t1 = DateTime.Now;
            // A new RestClient is built on every call, pointed at the given URL as its base
            // address.
            var client = new RestClient(new RestClientOptions(url)
            {
                RemoteCertificateValidationCallback = CertUtil.CreateRestSharpValidation()
            });
            var request = new RestRequest();
            request.Method = Method.Post;
            var response =await client.ExecuteAsync(request);
            var t2= DateTime.Now;
            // A successful response answering 250 ms after t1 returns 250. Any response that
            // RestSharp reports as unsuccessful returns -1.
            if(response.IsSuccessful) return (int)(t2-t1).TotalMilliseconds;
            return -1;
        }
    }
}
