/*
 * Wraps one LiteDB collection per model type T, taken from the shared LiteDatabase singleton at
 * construction, with find, insert, upsert and delete helpers. Multi-document writes take a
 * per-instance lock, so two repositories for the same type do not share it. Deletes read the
 * document's "_id" by mapping the item through the global BsonMapper, so they work for string and
 * ObjectId keys alike.
 */
using System.Collections;
using LiteDB;

using System.Linq.Expressions;
using TransApp.Core.Models;
using TransApp.Core.Utils;


namespace TransApp.Core.NoSQL
{
    public class Repository<T> : IEnumerable<T> where T : IMayHaveID
    {
        private ILiteCollection<T> collection;
        private readonly object _lock = new object();

        // constructors
        public Repository()
        {
            // The LiteDatabase registration and IocUtil container must be ready before any
            // repository is constructed, including through a service's field initializer.
            var db = IocUtil.Instance.Resolve<LiteDatabase>();
            this.collection = db.GetCollection<T>();
        }

        public bool EnsureIndex<K>(Expression<Func<T, K>> keySelector)
        {
            // Creates a non-unique index if it does not exist yet.
            return collection.EnsureIndex(keySelector, false);
        }

        // methods
        public IEnumerator<T> GetEnumerator()
        {
            return collection.FindAll().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return collection.FindAll().GetEnumerator();
        }

        public List<T> GetList()
        {
            try
            {
                return collection.FindAll().ToList();
            }
            catch
            {
                // If reading fails and T is SystemProxyModel, the collection is emptied so the
                // retry below returns an empty list; for any other type the retry reads the same
                // data and can throw again.
                if (typeof(T) == typeof(SystemProxyModel))
                {
                    collection.DeleteAll();
                }
            }

            return collection.FindAll().ToList();
        }

        public bool Delete(T item)
        {
            if (item == null)
            {
                return false;
            }
            else
            {
                // Maps the item to a BsonDocument only to read its key, whatever CLR type the
                // [BsonId] property has.
                return collection.Delete(BsonMapper.Global.ToDocument(item)["_id"]);
            }
        }


        public bool Delete(ObjectId id)
        {
            if (id == null)
            {
                return false;
            }
            else
            {
                return collection.Delete(id);
            }

        }

        public void DeleteAll()
        {
            lock (_lock)
            {
                // Removes one document per pass until the count reaches zero.
                while (collection.Count() > 0)
                {
                    var item = collection.FindOne(Query.All());
                    if (item != null)
                    {
                        collection.Delete(BsonMapper.Global.ToDocument(item)["_id"]);
                    }
                }
            }
        }

        public void InsertBulk(IEnumerable<T> toAdd)
        {
            // Delegates to InsertIfAbsent, which inserts every item in batches.
            this.InsertIfAbsent(toAdd);
        }

        public void Upsert(IEnumerable<T> toAdd)
        {
            lock (_lock)
            {
                collection.Upsert(toAdd);
            }
        }

        public T[] InsertIfAbsent(IEnumerable<T> @new)
        {

            var list = new List<T>();
            lock (_lock)
            {
         
                // Materializes the sequence once so exactly the same items are inserted and
                // returned, even when the source is lazy.
                foreach (var item in @new)
                {
                    list.Add(item);
                }

                collection.InsertBulk(list,5000);
            }
            return list.ToArray();
        }

        public T FindByID(ObjectId id)
        {
            return collection.FindById(id);
        }

        internal T FindByID(string iD)
        {
            return collection.FindById(iD);
        }

        internal T FindByAppAndUserId(string userid, string appid)
        {
            var query = Query.And(Query.EQ("AppID", appid), Query.EQ("UserId", userid));
            return collection.FindOne(query);
        }

        internal T FindByUserId(string userid)
        {
            var query = Query.EQ("UserId", userid);
            return collection.FindOne(query);
        }

        internal IEnumerable<T> Find(System.Linq.Expressions.Expression<Func<T, bool>> predicate)
        {
            
            // An int.MaxValue limit returns every match.
            return collection.Find(predicate, 0, int.MaxValue);
        }

        internal void Update(T existing)
        {
            collection.Update(existing);
        }

        internal bool Exists(Expression<Func<T, bool>> predicate)
        {
            return collection.Exists(predicate);
        }

        public void Add(T item)
        {
            // Add goes through Upsert, so adding an item whose key already exists replaces the
            // stored document instead of failing.
            this.Upsert(new T[] { item });
        }

        public void Delete(string id)
        {
            lock (_lock)
            {
                // A missing id yields null, which Delete(T) turns into a no-op returning false.
                var item = FindByID(id);
                Delete(item);
            }

        }
    }
}
