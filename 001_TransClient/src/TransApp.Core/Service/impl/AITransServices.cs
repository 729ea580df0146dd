/*
 * Stores AI translation sessions and their message items in two repositories. Both are keyed by
 * appid concatenated with the user name. GetAITrans creates and saves a session the first time it
 * is asked for. GetAITransItems returns at most 100 items per session, and KeepLatest100Items
 * deletes the rest so that storage stays at that cap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TransApp.Core.Models;
using TransApp.Core.NoSQL;

namespace TransApp.Core.Service.impl
{
    public class AITransServices : IAITransServices
    {
        private Repository<AITransModel> repository = new Repository<AITransModel>();
        private Repository<AITransItemModel> repositoryItem = new Repository<AITransItemModel>();
        public void AddAITrans(AITransModel model)
        {
            repository.Add(model);
        }

        public void AddAITransItem(AITransItemModel model)
        {
            repositoryItem.Add(model);
        }

        public void KeepLatest100Items(string  aiTransID)
        {

            // All items of the session are loaded into memory before counting and sorting.
            var list = repositoryItem.Find(p => p.AITransID == aiTransID).ToList();

            int count = list.Count;
            // 如果条目数大于 100
            if (count > 100)
            {
                // 按 id 排序，获取所有条目
                // 跳过最新的 100 条，获取其余条目
                var itemsToDelete = list
                    .OrderBy(p => p.ID)
                    .Take(count - 100)
                    .ToList();

                // 删除多余的条目
                foreach (var item in itemsToDelete)
                {
                    repositoryItem.Delete(item);
                }
            }
        
         }

        public AITransModel GetAITrans(string appid, string currentUserName)
        {
            // The key is a plain concatenation with no separator, so appid "ab" with user "c" and
            // appid "a" with user "bc" map to the same session.
            string id = appid + currentUserName;
            var p =repository.FindByID(id);
            if(p==null)
            {
                p = new AITransModel();
                p.ID = id;
                repository.Add(p);
            }
                
            return p;
         }

        public IEnumerable<AITransItemModel> GetAITransItems(string appid, string currentUserName)
        {
            string id = appid + currentUserName;

            // With 150 items this skips 50 and returns the last 100, in repository order rather
            // than sorted by ID. Count and Find are two separate queries.
            var count = repositoryItem.Count(p => p.AITransID == id);
            if (count> 100)
            { //记录太多，只取最后100条
                return repositoryItem.Find(p => p.AITransID == id).Skip(count-100).Take(100);
            }
            else
            return repositoryItem.Find(p => p.AITransID == id).Take(100);
        }

        public void UpdateAITrans(AITransModel existing)
        {
            repository.Update(existing);
        }
    }
}
