/*
 * Reads and writes CustomerModel rows and runs customer count reports through one Supabase client
 * supplied by the constructor. The three search methods share one filter scheme chosen by
 * ConcatType: 0 limits rows to user_id equal to userid, 1 to parentId equal to userid, and 2 to
 * user_id equal to userid with is_share not 0. A non-empty Name, country or Email each adds a
 * substring match. serachCusTomerList returns every match, GetCustomerList returns one page of it,
 * and GetCustomerCount returns the match total, so a pager can pair the last two with the same
 * arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase;
using Supabase.Postgrest.Constants;
using Supabase.Postgrest.Interfaces;
using Supabase.Postgrest.Models;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;

namespace TransApp.SupabaseClient.Service.impl
{
    public class CusTomerService : ICusTomerService
    {
        private Client supabase;

        public CusTomerService(Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<CustomerModel> GetCustomerModelByName(string name)
        {
            // Matches the name exactly, not by substring as the search methods do; the ! only
            // silences the nullable warning and does not turn a missing row into an error.
            var customerModel = await supabase.From<CustomerModel>().Where(p => p.Name == name).Single();
            return customerModel!;
        }

        /// <summary>
        /// Returns all matching rows, highest id first, with no paging; for a ConcatType other than
        /// 0, 1 or 2 it returns null instead of a list, so callers should handle null.
        /// </summary>
        public async Task<List<CustomerModel>> serachCusTomerList(CustomerModel customerModel, int ConcatType, string userid)
        {
            if (ConcatType == 0)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                // The owner filter is always applied first, so the optional filters below can only
                // narrow this user's rows.
                customerList = customerList.Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userid);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    // Wrapping the value in % makes Like a substring match: Name "li" becomes
                    // "%li%" and matches "Alice" and "Olivia". Filters combine with AND, so
                    // setting both Name and country requires both to match.
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return (await customerList.Order("id", Ordering.Descending).Get()).Models;
            }
            else if (ConcatType == 1)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                // Same as branch 0 except that the owner column is parentId, so this lists rows
                // whose parentId equals userid rather than rows whose user_id does.
                customerList = customerList.Filter("parentId", Supabase.Postgrest.Constants.Operator.Equals, userid);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return (await customerList.Order("id", Ordering.Descending).Get()).Models;
            }
            else if (ConcatType == 2)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                // The owner filter plus is_share not 0, so only this user's shared rows are
                // returned.
                customerList = customerList.Filter("user_id", Supabase.Postgrest.Constants.Operator.Equals, userid).Filter("is_share", Operator.NotEqual, 0);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return (await customerList.Order("id", Ordering.Descending).Get()).Models;
            }
            return null;
        }

        /// <summary>
        /// Uses the same filters as serachCusTomerList but returns one page; offset and offsetEnd
        /// are both inclusive row indexes, so 0 and 9 give up to 10 rows, and 10 and 19 give the
        /// next 10.
        /// </summary>
        public async Task<List<CustomerModel>> GetCustomerList(CustomerModel customerModel, int ConcatType, string userid, int offset, int offsetEnd)
        {
            if (ConcatType == 0)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                customerList = customerList.Filter("user_id", Operator.Equals, userid);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                // Range is applied after ordering by id descending, so page boundaries follow that
                // order; without the Order the database could return rows in any order and pages
                // could overlap.
                return (await customerList.Order("id", Ordering.Descending).Range(offset, offsetEnd).Get()).Models;
            }
            else if (ConcatType == 1)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                customerList = customerList.Filter("parentId", Operator.Equals, userid);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return (await customerList.Order("id", Ordering.Descending).Range(offset, offsetEnd).Get()).Models;
            }
            else if (ConcatType == 2)
            {
                // var infers the same table query type that the other branches declare explicitly.
                var customerList =
                    supabase.From<CustomerModel>().Filter("user_id", Operator.Equals, userid).Filter("is_share", Operator.NotEqual, 0);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return (await customerList.Order("id", Ordering.Descending).Range(offset, offsetEnd).Get()).Models;
            }

            // An unknown ConcatType yields null, as it does in serachCusTomerList.
            return null;
        }

        /// <summary>
        /// Builds the same filters as GetCustomerList with no Range, so the count is the total
        /// number of matching rows across all pages; an unknown ConcatType returns 0 rather than
        /// null.
        /// </summary>
        public async Task<int> GetCustomerCount(CustomerModel customerModel, int ConcatType, string userid)
        {

            if (ConcatType == 0)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                customerList = customerList.Filter("user_id", Operator.Equals, userid);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                // CountType.Exact asks the database for an exact row count instead of fetching the
                // rows.
                return await customerList.Order("id", Ordering.Descending).Count(CountType.Exact);
            }
            else if (ConcatType == 1)
            {
                IPostgrestTable<CustomerModel> customerList = supabase.From<CustomerModel>();
                customerList = customerList.Filter("parentId", Operator.Equals, userid);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return await customerList.Order("id", Ordering.Descending).Count(CountType.Exact);
            }
            else if (ConcatType == 2)
            {
                var customerList =
                    supabase.From<CustomerModel>().Filter("user_id", Operator.Equals, userid).Filter("is_share", Operator.NotEqual, 0);
                if (!string.IsNullOrEmpty(customerModel.Name))
                {
                    customerList = customerList.Filter("name", Operator.Like, "%" + customerModel.Name + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.country))
                {
                    customerList = customerList.Filter("country", Operator.Like, "%" + customerModel.country + "%");
                }
                if (!string.IsNullOrEmpty(customerModel.Email))
                {
                    customerList = customerList.Filter("email", Operator.Like, "%" + customerModel.Email + "%");
                }
                return await customerList.Order("id", Ordering.Descending).Count(CountType.Exact);
            }
            return 0;
        }

        /// <summary>
        /// The owner column is always overwritten with the signed-in user's id, so any UserId the
        /// caller set is ignored. With no signed-in user, CurrentUser is null and this line throws
        /// a NullReferenceException.
        /// </summary>
        public async Task<CustomerModel> Insert(CustomerModel customerModel)
        {

            customerModel.UserId = this.supabase.Auth.CurrentUser!.Id;
            // Returning Representation makes the server send the inserted row back, so the
            // returned model carries any values the database filled in.
            var response = await supabase.From<CustomerModel>().Insert(customerModel, new Supabase.Postgrest.QueryOptions { Returning = Supabase.Postgrest.QueryOptions.ReturnType.Representation });
            return response.Model!;
        }

        public async Task Update(CustomerModel customerModel)
        {
            // Update locates the row from the model itself and reports no result, so unlike
            // UpdateCus the caller gets no success flag.
            await supabase.From<CustomerModel>().Update(customerModel);
        }

        public async Task<bool> DeleteCus(int id)
        {
            // Only Id is filled in; Delete uses this model to pick the row, so the other fields
            // stay at their defaults.
            var customerModel = new CustomerModel();
            customerModel.Id = id;

            var response = await supabase.From<CustomerModel>().Delete(customerModel);
            // The result reflects only the HTTP status, so deleting an id that matches no row can
            // still return true.
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        public async Task<bool> UpdateCus(CustomerModel customerModel)
        {

            // Upsert inserts the model if its key is new and updates the existing row otherwise;
            // the method returns true when the HTTP status is a success code.
            var response = await supabase.From<CustomerModel>().Upsert(customerModel);
            return response.ResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Each select method calls one named database function with the same two parameters,
        /// p_period and puserid, and maps the returned rows to its model list; the function decides
        /// what the period string means.
        /// </summary>
        public async Task<List<GroupModel>> selectgroup(string timePeriod, string userid)
        {
            return await this.supabase.Rpc<List<GroupModel>>("get_customer_count_by_application1", new { p_period = timePeriod, puserid = userid });
        }

        public async Task<List<GroupModel>> selectUser(string timePeriod, string userid)
        {
            return await this.supabase.Rpc<List<GroupModel>>("get_customer_count_by_user5", new { p_period = timePeriod, puserid = userid });
        }

        public async Task<List<GroupModel>> selectgroupsub(string timePeriod, string userid)
        {
            return await this.supabase.Rpc<List<GroupModel>>("get_customer_count_by_application_sub2", new { p_period = timePeriod, puserid = userid });
        }

        public async Task<List<GroupModel>> selectUsersub(string timePeriod, string userid)
        {
            return await this.supabase.Rpc<List<GroupModel>>("get_customer_count_by_user_sub1", new { p_period = timePeriod, puserid = userid });
        }

        /// <summary>
        /// Takes the same parameters as the group queries but maps the rows to UserSubCountModel.
        /// </summary>
        public async Task<List<UserSubCountModel>> selectUsersubCustomerCount(string timePeriod, string userid)
        {
            return await this.supabase.Rpc<List<UserSubCountModel>>("usersubcount", new { p_period = timePeriod, puserid = userid });
        }

    }
}
