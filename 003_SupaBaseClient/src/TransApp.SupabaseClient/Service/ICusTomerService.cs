/*
 * Asynchronous contract over CustomerModel records: fetch one by name, list, page with offset and
 * offsetEnd, count, insert, and update or delete with a bool result. The list, page and count
 * methods take the same filter arguments (a CustomerModel, an int ConcatType and a user ID). A
 * further group of queries takes a timePeriod string and a user ID and returns GroupModel or
 * UserSubCountModel lists.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface ICusTomerService
    {
        Task<CustomerModel> GetCustomerModelByName(string name);
        Task<List<CustomerModel>> serachCusTomerList(CustomerModel customerModel, int ConcatType, string userid);
        Task<List<CustomerModel>> GetCustomerList(CustomerModel customerModel, int ConcatType, string userid, int offset, int offsetEnd);
        Task<int> GetCustomerCount(CustomerModel customerModel, int ConcatType, string userid);
        Task<CustomerModel> Insert(CustomerModel customerModel);
        Task Update(CustomerModel customerModel);
        Task<bool> DeleteCus(int id);
        Task<bool> UpdateCus(CustomerModel customerModel);
        Task<List<GroupModel>> selectgroup(string timePeriod, string userid);
        Task<List<GroupModel>> selectUser(string timePeriod, string userid);
        Task<List<GroupModel>> selectgroupsub(string timePeriod, string userid);
        Task<List<GroupModel>> selectUsersub(string timePeriod, string userid);
        Task<List<UserSubCountModel>> selectUsersubCustomerCount(string timePeriod, string userid);
    }
}
