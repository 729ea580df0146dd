/*
 * Backs a customer-contact screen built on CPF. It loads chart series for contact statistics and a
 * paged contact list through an injected ICusTomerService, and every query is scoped to the user
 * id captured when the object is created. Init runs the five statistics loaders with "today", then
 * fetches page 1 at 13 rows per page. The tab handler sets ConcatType, which the list, count and
 * search queries pass on to choose which contacts to read. Each statistics loader turns grouped
 * rows into series with one value per hour, weekday or day-of-month bucket, and writes the shared
 * axis labels month or submonth. Edits and deletes act on SelectedValue and then start Init again
 * to reload everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using TransApp.SupabaseClient.Service;
using TransApp.SupabaseClient.Models;
using System.Text.Json;
using CPF.Controls;
using CPF.Drawing;
using TransApp.Utils;
using Microsoft.Extensions.DependencyInjection;
using TransApp.SupabaseClient.Models.RealTime;
using CPF;
using CPF.Charts;
namespace TransApp.ViewModel
{
    /// <summary>
    /// Every public property stores its value through CpfObject's GetValue/SetValue rather than a
    /// backing field, which is how the bound view reads and watches them.
    /// </summary>
    public class CustomerCenterVM : CpfObject
    {
        /// <summary>
        /// The only data source used by the loaders, the list and search methods, and the edit and
        /// delete methods. Only the one-argument constructor sets it.
        /// </summary>
        ICusTomerService cusTomerService;

        /// <summary>
        /// Read once, when the instance is built, from the user CurrentUserUtil holds at that
        /// moment. Every service call passes this value, so a later change of current user does not
        /// reach an existing instance.
        /// </summary>
        private  string userid = CurrentUserUtil.Instance.CurrentUser.userId;
        /// <summary>
        /// Used when the service is supplied by dependency injection. This is the constructor the
        /// loading methods need.
        /// </summary>
        public CustomerCenterVM(ICusTomerService cusTomerService)
        {
            this.cusTomerService = cusTomerService;
        }

       //我的联系人管理统计
        public Collection<string> month { get => (Collection<string>)GetValue("month"); set => SetValue(value, "month"); }
        /// <summary>
        /// Filled by groupCount with one line series per application. DataCOl holds a bar series
        /// for each of them with the same values in the same order.
        /// </summary>
        public Collection<IChartData> Data { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }
        public Collection<IChartData> DataCOl { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }

        /// <summary>
        /// Filled by UserCount with a single line series. UserDataCOl holds the matching bar
        /// series.
        /// </summary>
        public Collection<IChartData> UserData { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }
        public Collection<IChartData> UserDataCOl { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }

        //子账户
        public Collection<string> submonth { get => (Collection<string>)GetValue("submonth"); set => SetValue(value, "submonth"); }
        /// <summary>
        /// Sub-account counterparts of Data and DataCOl, filled by subgroupCount.
        /// </summary>
        public Collection<IChartData> subData { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }
        public Collection<IChartData> subDataCOl { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }

        /// <summary>
        /// Sub-account counterparts of UserData and UserDataCOl, filled by subUserCount.
        /// </summary>
        public Collection<IChartData> subUserData { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }
        public Collection<IChartData> subUserDataCOl { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }


        /// <summary>
        /// Filled by UserSubCustomerCount with one bar series per distinct sub-account user name.
        /// </summary>
        public Collection<IChartData> UserSubCount { get => GetValue<Collection<IChartData>>(); set => SetValue(value); }
        /// <summary>
        /// Leaves cusTomerService null. On an instance built this way, each loader and the edit and
        /// delete methods hit a null reference at their first service call.
        /// </summary>
        public CustomerCenterVM() { }
        /// <summary>
        /// Name, Country and Email are the filter values copied into a CustomerModel for the list,
        /// count and search queries.
        /// </summary>
        public string Name { get => (string)GetValue("Name"); set => SetValue(value, "Name"); } // 客户姓名

        /// <summary>
        /// Set after every getCustomeList call from a separate count query. It therefore counts all
        /// matches, not just the rows on the current page.
        /// </summary>
        public int TotalItems { get => (int)GetValue("TotalItems"); set => SetValue(value, "TotalItems"); }
        public int CurrentPage { get => (int)GetValue("CurrentPage"); set => SetValue(value, "CurrentPage"); }
        public int PageSize { get => (int)GetValue("PageSize"); set => SetValue(value, "PageSize"); }
        public string Country { get => (string)GetValue("Country"); set => SetValue(value, "Country"); }// 国家


        public string Email { get => (string)GetValue("Email"); set => SetValue(value, "Email"); } // 邮箱

       
        /// <summary>
        /// Set from the selected tab: 0 for my contacts, 1 for sub-account contacts, 2 for shared
        /// contacts and 3 for statistics. It is passed unchanged to GetCustomerList,
        /// GetCustomerCount and serachCusTomerList.
        /// </summary>
        public int ConcatType { get => (int)GetValue("ConcatType"); set => SetValue(value, "ConcatType"); }
        /// <summary>
        /// Maps the header text of the newly selected tab to a ConcatType value. For the three list
        /// tabs it then starts Init without awaiting it.
        /// </summary>
        public void TabControl_SelectionChanged(object sender, EventArgs e)
        {
            // The header object is compared against literal tab titles. A header matching none of
            // the four leaves ConcatType as it was.
            object type =( (TabControl)sender).SelectedItem.Header; 
            if (type == "我的联系人管理")
            {
                ConcatType = 0;
                Init();
            }
            else if(type == "子账户联系人")
            {
                ConcatType = 1;
                Init();
            }
            else if (type == "共享联系人管理")
            {
                ConcatType = 2;
                Init();
            }
            else if (type == "联系人统计")
            {
                // The statistics tab only records its type and does not reload. The charts keep
                // whatever the last Init produced.
                ConcatType = 3;
            }
        }

        /// <summary>
        /// Builds per-application line and bar series for the user's own contacts. type "today"
        /// gives hourly buckets, "this_week" gives weekday buckets, and any other value gives
        /// day-of-month buckets. It then sets Data, DataCOl and the shared month labels.
        /// </summary>
        public async Task groupCount(string type)
        {
             
            // Each returned row carries an application name, one time field matching the requested
            // grouping, and a customer_count.
            List <GroupModel> data= await cusTomerService.selectgroup(type, userid);
            // A fresh Random per call means the series get new colours on every reload.
            var random = new Random();

            Collection<IChartData> DataList = new Collection<IChartData>();
            DataCOl = new Collection<IChartData>();
            List<string> applications = new List<string>();
            // One trailing space is appended to each application name, both here and in every
            // match below. The list key and the comparison must stay built the same way, or no row
            // would ever match.
            if (data.Count > 0)
            {
                foreach(GroupModel groupModel in data)
                {
                    if (!applications.Contains(groupModel.application + " "))
                    {
                        applications.Add(groupModel.application + " ");
                    } 
                }
            }
            else
            {
                // With no rows, three default series names are used. Every bucket then falls
                // through to zero, so "today" yields three series of 23 zeros each.
                applications = new List<string>() { "WhatsApp   ", "Telegram   ", "Facebook" };
            }
            // Each application gets a line series and a bar series. Both receive exactly the same
            // value for every bucket.
            for (int ii = 0; ii < applications.Count; ii++)
            {
                var line = new ChartLineData
                {
                    LineFill = Color.FromRgb((byte)random.Next(0, 256), (byte)random.Next(0, 256), (byte)random.Next(0, 256)),
                    Name = applications[ii]
                };
                DataList.Add(line);
                var col = new ChartBarData
                {
                    Fill = Color.FromRgb((byte)random.Next(0, 256), (byte)random.Next(0, 256), (byte)random.Next(0, 256)),
                    Name = applications[ii]
                };
                DataCOl.Add(col);
                if(type == "today")
                {
                    // Buckets run over hours 1 to 23, which gives 23 values aligned with the 23
                    // labels "1:00" to "23:00". A row with hour_of_day 0 lands in no bucket.
                    for (int i = 1; i < 24; i++)
                    {
                        bool found = false;
                        // Only the first row matching the application and bucket is used. The
                        // break stops the scan, so a second row for the same pair is never added.
                        foreach (GroupModel groupModel in data)
                        {
                            if (applications[ii] == groupModel.application + " " && groupModel.hour_of_day == i)
                            {
                                line.Data.Add(groupModel.customer_count);
                                col.Data.Add(groupModel.customer_count);
                                found = true;
                                break;
                            }
                        }
                        // Zero-filling keeps every series exactly as long as the axis labels, so
                        // bars and points line up with their captions.
                        if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                    }
                }
                else if(type == "this_week")
                {
                    // Seven buckets are ordered Monday first. Buckets 1 to 6 match day_of_week 1
                    // to 6, and bucket 7 matches day_of_week 0. For example, a row with
                    // day_of_week 0 becomes the seventh value, under the label 周日.
                    for (int i = 1; i < 8; i++)
                    {
                        bool found = false;
                        foreach (GroupModel groupModel in data)
                        {
                            if(i == 7)
                            {
                                if (applications[ii] == groupModel.application + " " && groupModel.day_of_week == 0)
                                {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (applications[ii] == groupModel.application + " " && groupModel.day_of_week == i)
                                {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if(!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                    }
                }
                else
                {
                    // The fallback grouping for any type other than "today" or "this_week". Bucket
                    // i runs from 1 to the number of days in the current month and is compared
                    // with the row's month_of_year field, so a 30-day month yields 30 values per
                    // series.
                    for(int i = 1; i <= GetDaysOfCurrentMonth().Count; i++)
                    {
                        bool found = false;
                        foreach (GroupModel groupModel in data)
                        {
                            if(applications[ii] == groupModel.application + " " && groupModel.month_of_year == i)
                            {
                                line.Data.Add(groupModel.customer_count);
                                col.Data.Add(groupModel.customer_count);
                                found = true;
                                break;
                            }
                        }
                        if(!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                    }
                }
            }
            // The line series are published only once they are complete. DataCOl was assigned
            // before the loop and filled in place.
            Data = DataList;
            DataCOl = DataCOl;
            // The labels are chosen with the same type tests as the buckets, so label count equals
            // value count: 23, 7, or the days of the month.
            if( type == "today")
            {
                month = new Collection<string> { "1:00", "2:00", "3:00", "4:00", "5:00", "6:00", "7:00", "8:00", "9:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00", "16:00", "17:00", "18:00", "19:00", "20:00", "21:00", "22:00", "23:00" };
            }
            else if(type == "this_week")
            {
                month = new Collection<string> { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            }
            else
            {
                month = GetDaysOfCurrentMonth();
            }
        }


        /// <summary>
        /// Follows the same bucketing as groupCount but builds one series named 用户数据 from
        /// selectUser. It ignores any application field, so each bucket takes the first row whose
        /// time field matches.
        /// </summary>
        public async Task UserCount(string type)
        {
            List<GroupModel> data = await cusTomerService.selectUser(type, userid);
            var random = new Random();

            UserData = new Collection<IChartData>();
            UserDataCOl = new Collection<IChartData>();
            List<string> applications = new List<string>();
          
                 
                    applications.Add("用户数据");
                
        
            
                    var line = new ChartLineData
                    {
                        LineFill = Color.FromRgb(random.Next(0, 256)),
                        Name = "用户数据"
                    };
                    UserData.Add(line);
                    var col = new ChartBarData
                    {
                        Fill = Color.FromRgb(random.Next(0, 256)),
                        Name = "用户数据"
                    };
                    UserDataCOl.Add(col);
                    // The series name is fixed, so there is no per-series filter. With an empty
                    // result, "today" yields one line and one bar of 23 zeros.
                    if (type == "today")
                    {
                        for (int i = 1; i < 24; i++)
                        {
                            bool found = false;
                            foreach (GroupModel groupModel in data)
                            {
                               if ( groupModel.hour_of_day == i)
                                {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                        }
                    }
                    else if (type == "this_week")
                    {
                        for (int i = 1; i < 8; i++)
                        {
                            bool found = false;
                            foreach (GroupModel groupModel in data)
                            {
                                if (i == 7)
                                {
                                    if ( groupModel.day_of_week == 0)
                                    {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                        found = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    if ( groupModel.day_of_week == i)
                                    {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                        found = true;
                                        break;
                                    }
                                }
                            }
                            if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                        }
                    }
                    else
                    {
                        for (int i = 1; i <= GetDaysOfCurrentMonth().Count; i++)
                        {
                            bool found = false;
                            foreach (GroupModel groupModel in data)
                            {
                                if ( groupModel.month_of_year == i)
                                {
                                   line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                        }
                    }
                UserData = UserData;
                UserDataCOl = UserDataCOl;
            // Writes month, the same label collection groupCount writes. When both run with the
            // same type the labels agree, and the later call's labels stay.
            if (type == "today")
            {
                month = new Collection<string> { "1:00", "2:00", "3:00", "4:00", "5:00", "6:00", "7:00", "8:00", "9:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00", "16:00", "17:00", "18:00", "19:00", "20:00", "21:00", "22:00", "23:00" };
            }
            else if (type == "this_week")
            {
                month = new Collection<string> { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            }
            else
            {
                month = GetDaysOfCurrentMonth();
            }
        }

        /// <summary>
        /// Mirrors groupCount using selectgroupsub for sub-account contacts. It writes subData,
        /// subDataCOl and submonth instead.
        /// </summary>
        public async Task subgroupCount(string type)
        {

            List<GroupModel> data = await cusTomerService.selectgroupsub(type, userid);
            
            var random = new Random();

            Collection<IChartData> DataList = new Collection<IChartData>();
            subDataCOl = new Collection<IChartData>();
            List<string> applications = new List<string>();
            // Application names get the same trailing-space key as in groupCount. The same three
            // defaults stand in when no rows come back.
            if (data.Count > 0)
            {
                foreach (GroupModel groupModel in data)
                {
                    if (!applications.Contains(groupModel.application + " "))
                    {
                        applications.Add(groupModel.application + " ");
                    }
                }
            }
            else
            {
                applications = new List<string>() { "WhatsApp   ", "Telegram   ", "Facebook" };
            }
            for (int ii = 0; ii < applications.Count; ii++)
            {
                var line = new ChartLineData
                {
                    LineFill = Color.FromRgb((byte)random.Next(0, 256), (byte)random.Next(0, 256), (byte)random.Next(0, 256)),
                    Name = applications[ii]
                };
                DataList.Add(line);
                var col = new ChartBarData
                {
                    Fill = Color.FromRgb((byte)random.Next(0, 256), (byte)random.Next(0, 256), (byte)random.Next(0, 256)),
                    Name = applications[ii]
                };
                subDataCOl.Add(col);
                if (type == "today")
                {
                    // Hourly buckets 1 to 23 again, matching the 23 labels set at the end.
                    for (int i = 1; i < 24; i++)
                    {
                        bool found = false;
                        foreach (GroupModel groupModel in data)
                        {
                            if (applications[ii] == groupModel.application + " " && groupModel.hour_of_day == i)
                            {
                                line.Data.Add(groupModel.customer_count);
                                col.Data.Add(groupModel.customer_count);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                    }
                }
                else if (type == "this_week")
                {
                    // Bucket 7 again takes day_of_week 0, so Sunday comes last, matching the 周一 to
                    // 周日 labels.
                    for (int i = 1; i < 8; i++)
                    {
                        bool found = false;
                        foreach (GroupModel groupModel in data)
                        {
                            if (i == 7)
                            {
                                if (applications[ii] == groupModel.application + " " && groupModel.day_of_week == 0)
                                {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (applications[ii] == groupModel.application + " " && groupModel.day_of_week == i)
                                {
                                    line.Data.Add(groupModel.customer_count);
                                    col.Data.Add(groupModel.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                    }
                }
                else
                {
                    // Day-of-month buckets compared with month_of_year, as in groupCount.
                    for (int i = 1; i <= GetDaysOfCurrentMonth().Count; i++)
                    {
                        bool found = false;
                        foreach (GroupModel groupModel in data)
                        {
                            if (applications[ii] == groupModel.application + " " && groupModel.month_of_year == i)
                            {
                                line.Data.Add(groupModel.customer_count);
                                col.Data.Add(groupModel.customer_count);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            line.Data.Add(0);
                            col.Data.Add(0);
                        }
                    }
                }
            }
            // subDataCOl was filled in place, so only the line collection needs assigning here.
            subData = DataList;
            subDataCOl = subDataCOl;
            if (type == "today")
            {
                submonth = new Collection<string> { "1:00", "2:00", "3:00", "4:00", "5:00", "6:00", "7:00", "8:00", "9:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00", "16:00", "17:00", "18:00", "19:00", "20:00", "21:00", "22:00", "23:00" };
            }
            else if (type == "this_week")
            {
                submonth = new Collection<string> { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            }
            else
            {
                submonth = GetDaysOfCurrentMonth();
            }
        }


        /// <summary>
        /// Mirrors UserCount using selectUsersub. It fills subUserData and subUserDataCOl with one
        /// series named 用户数据 and writes submonth.
        /// </summary>
        public async Task subUserCount(string type)
        {
            List<GroupModel> data = await cusTomerService.selectUsersub(type, userid);
            var random = new Random();

            subUserData = new Collection<IChartData>();
            subUserDataCOl = new Collection<IChartData>();
            List<string> applications = new List<string>();


            applications.Add("用户数据");




            var line = new ChartLineData
            {
                LineFill = Color.FromRgb(random.Next(0, 256)),
                Name = "用户数据"
            };
            subUserData.Add(line);
            var col = new ChartBarData
            {
                 Fill = Color.FromRgb(random.Next(0, 256)),
                Name = "用户数据"
            };
            subUserDataCOl.Add(col);
            // The same three-way bucketing: 23 hourly values, 7 weekday values with day_of_week 0
            // last, or one value per day of the current month.
            if (type == "today")
            {
                for (int i = 1; i < 24; i++)
                {
                    bool found = false;
                    foreach (GroupModel groupModel in data)
                    {
                        if (groupModel.hour_of_day == i)
                        {
                            line.Data.Add(groupModel.customer_count);
                            col.Data.Add(groupModel.customer_count);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        line.Data.Add(0);
                        col.Data.Add(0);
                    }
                }
            }
            else if (type == "this_week")
            {
                for (int i = 1; i < 8; i++)
                {
                    bool found = false;
                    foreach (GroupModel groupModel in data)
                    {
                        if (i == 7)
                        {
                            if (groupModel.day_of_week == 0)
                            {
                                line.Data.Add(groupModel.customer_count);
                                col.Data.Add(groupModel.customer_count);
                                found = true;
                                break;
                            }
                        }
                        else
                        {
                            if (groupModel.day_of_week == i)
                            {
                                line.Data.Add(groupModel.customer_count);
                                col.Data.Add(groupModel.customer_count);
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        line.Data.Add(0);
                        col.Data.Add(0);
                    }
                }
            }
            else
            {
                for (int i = 1; i <= GetDaysOfCurrentMonth().Count; i++)
                {
                    bool found = false;
                    foreach (GroupModel groupModel in data)
                    {
                        if (groupModel.month_of_year == i)
                        {
                            line.Data.Add(groupModel.customer_count);
                            col.Data.Add(groupModel.customer_count);
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        line.Data.Add(0);
                        col.Data.Add(0);
                    }
                }
            }
            subUserData = subUserData;
            subUserDataCOl = subUserDataCOl;
            // submonth is shared with subgroupCount and UserSubCustomerCount. Whichever of them
            // runs last decides the labels.
            if (type == "today")
            {
                submonth = new Collection<string> { "1:00", "2:00", "3:00", "4:00", "5:00", "6:00", "7:00", "8:00", "9:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00", "16:00", "17:00", "18:00", "19:00", "20:00", "21:00", "22:00", "23:00" };
            }
            else if (type == "this_week")
            {
                submonth = new Collection<string> { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            }
            else
            {
                submonth = GetDaysOfCurrentMonth();
            }
        }

        /// <summary>
        /// Builds one bar series per sub-account user name from selectUsersubCustomerCount. Each
        /// series gets a value for every bucket of the chosen grouping, then submonth is set.
        /// </summary>
        public async Task UserSubCustomerCount(string type)
        {

            List<UserSubCountModel> data = await cusTomerService.selectUsersubCustomerCount(type, userid);

            var random = new Random();
            // A new collection is created before filling. Bars are added to it in place, so the
            // chart sees the final content once the method completes.
            UserSubCount = new Collection<IChartData>();

            // The set removes duplicate names, so several rows for the same user share one series.
            // Series order follows the set's enumeration, which is not guaranteed to follow row
            // order.
            HashSet<string> distinctNames = new HashSet<string>();
            foreach (UserSubCountModel item in data)
            {
                distinctNames.Add(item.user_name);
            }

            // Create a bar series for each unique name
            foreach (var name in distinctNames)
            {
                // Only bar data is built here, with no companion line series.
                var line = new ChartBarData
                {
                    Fill = Color.FromRgb(random.Next(0, 256)),
                    Name = name
                };
                UserSubCount.Add(line);

                if (type == "today")
                {
                    for (int i = 1; i < 24; i++)
                    {
                        bool found = false;
                        foreach (var item in data)
                        {
                            // A row counts only when both the user name and the hour match. As
                            // elsewhere, the first such row wins.
                            if (name == item.user_name && item.hour_of_day == i)
                            {
                                line.Data.Add(item.customer_count);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            line.Data.Add(0);
                        }
                    }
                }
                else if (type == "this_week")
                {
                    for (int i = 1; i < 8; i++)
                    {
                        bool found = false;
                        foreach (var item in data)
                        {
                            // Bucket 7 maps to day_of_week 0, keeping Sunday in the last position.
                            if (i == 7)
                            {
                                if (name == item.user_name && item.day_of_week == 0)
                                {
                                    line.Data.Add(item.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                            else
                            {
                                if (name == item.user_name && item.day_of_week == i)
                                {
                                    line.Data.Add(item.customer_count);
                                    found = true;
                                    break;
                                }
                            }
                        }
                        if (!found)
                        {
                            line.Data.Add(0);
                        }
                    }
                }
                else
                {
                    // Day-of-month buckets use month_of_year as the loaders above do. A 31-day
                    // month gives 31 values per user.
                    for (int i = 1; i <= GetDaysOfCurrentMonth().Count; i++)
                    {
                        bool found = false;
                        foreach (var item in data)
                        {
                            if (name == item.user_name && item.month_of_year == i)
                            {
                                line.Data.Add(item.customer_count);
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            line.Data.Add(0);
                        }
                    }
                }
            }

            // Overwrites submonth with labels for the same type. When Init runs every loader with
            // "today", the labels stay the 23 hourly captions.
            if (type == "today")
            {
                submonth = new Collection<string> { "1:00", "2:00", "3:00", "4:00", "5:00", "6:00", "7:00", "8:00", "9:00", "10:00", "11:00", "12:00", "13:00", "14:00", "15:00", "16:00", "17:00", "18:00", "19:00", "20:00", "21:00", "22:00", "23:00" };
            }
            else if (type == "this_week")
            {
                submonth = new Collection<string> { "周一", "周二", "周三", "周四", "周五", "周六", "周日" };
            }
            else
            {
                submonth = GetDaysOfCurrentMonth();
            }
        }

        /// <summary>
        /// Runs every loader one after another with "today", then reloads the first page. Each
        /// await finishes before the next starts, so the last writer of month or submonth is
        /// predictable.
        /// </summary>
        public async Task Init()
        {
            await groupCount("today");
            await UserCount("today");
            await subgroupCount("today");
            await subUserCount("today");
            await UserSubCustomerCount("today");
            // Page 1 with 13 rows asks for rows 0 through 12.
            await getCustomeList(1, 13);
        }
        

        /// <summary>
        /// Fetches one page of contacts matching the Name, Country and Email filters and the
        /// current ConcatType. It then maps each row into a CusTomerModelVM for display.
        /// </summary>
        public async Task getCustomeList(int page, int pageSize)
        {
            // Empties the current list in place before querying. The view's rows disappear even if
            // the query later fails.
            if (CustomerModels != null)
            {
                CustomerModels.Clear();
            }


            // The page number is 1-based and the range passed on is inclusive at both ends. For
            // example, page 3 with pageSize 13 gives offset 26 and end 38, which is 13 rows.
            int offset = (page - 1) * pageSize;
            CustomerModel customerModel = new CustomerModel();
            customerModel.Name = Name;
            customerModel.country = Country;
            customerModel.Email = Email;
            List<CustomerModel> customerModels = await cusTomerService.GetCustomerList(customerModel, ConcatType, userid, offset, offset + pageSize - 1);
            // The same filter model goes to the count query, so TotalItems and the page come from
            // identical criteria.
            TotalItems = await cusTomerService.GetCustomerCount(customerModel, ConcatType, userid);
            if (customerModels != null && customerModels.Count > 0)
            {
                List<CusTomerModelVM> cusTomerModelVMs = new List<CusTomerModelVM>();
                foreach (CustomerModel c in customerModels)
                {
                    CusTomerModelVM cusTomerModelVM = new CusTomerModelVM();
                    cusTomerModelVM.Name = c.Name;
                    cusTomerModelVM.Email = c.Email;
                    cusTomerModelVM.PhoneNumber = c.PhoneNumber;
                    cusTomerModelVM.Id = c.Id;
                    cusTomerModelVM.Notes = c.Notes;
                    cusTomerModelVM.reamkeName = c.reamkeName;
                    cusTomerModelVM.country = c.country;
                    cusTomerModelVM.gender = c.gender;
                    // gender 0 checks mIsChecked and any other value checks IsChecked.
                    // editCustomer maps back with mIsChecked giving 0 and anything else giving 1,
                    // so a stored gender of 2 would be saved as 1.
                    if (c.gender == 0)
                    {
                        cusTomerModelVM.mIsChecked = true;
                    }
                    else
                    {
                        cusTomerModelVM.IsChecked = true;
                    }
                    cusTomerModelVM.grade = c.grade;
                    cusTomerModelVM.orderStage = c.orderStage;
                    cusTomerModelVM.saleStage = c.saleStage;
                    cusTomerModelVM.mediaSources = c.mediaSources;
                    cusTomerModelVM.customTags = c.customTags;
                    cusTomerModelVM.company = c.company;
                    cusTomerModelVM.position = c.position;
                    cusTomerModelVM.remake = c.remake;
                    cusTomerModelVM.createdAt = c.created_at;
                    cusTomerModelVM.userId = c.UserId;
                    cusTomerModelVM.parentId = c.parentId;
                    cusTomerModelVM.isShare = c.isShare;
                    cusTomerModelVM.application = c.application;
                    // position is assigned a second time with the same value as above.
                    cusTomerModelVM.position = c.position;
                    cusTomerModelVMs.Add(cusTomerModelVM);
                }
                // A new list is assigned rather than the old one refilled, so the property setter
                // runs.
                CustomerModels = cusTomerModelVMs;
            }
            else
            {
                // A null or empty result still leaves an empty list. After a completed load,
                // CustomerModels is never null.
                List<CusTomerModelVM> cusTomerModelVMs = new List<CusTomerModelVM>();
                CustomerModels = cusTomerModelVMs;
            }

        }

        /// <summary>
        /// The rows shown in the contact list. Each load replaces it with a new list.
        /// </summary>
        public List<CusTomerModelVM> CustomerModels { get => (List<CusTomerModelVM>)GetValue("CustomerModels"); set => SetValue(value, "CustomerModels"); }
        /// <summary>
        /// The row the edit and delete methods act on. It must be set before either is called.
        /// </summary>
        public CusTomerModelVM SelectedValue { get => (CusTomerModelVM)GetValue("SelectedValue"); set => SetValue(value, "SelectedValue"); }

        /// <summary>
        /// Saves SelectedValue back through UpdateCus. type controls sharing: "2" sets isShare to
        /// 0, "3" sets it to 1, and "1" or any other value keeps the row's current isShare.
        /// </summary>
        public async Task<bool> editCustomer(string type)
        {
            var cus = SelectedValue;
            // The phone number must be one or more digits only. "12345" passes, while "+86 123" or
            // "" returns false without calling the service.
            if(!Regex.IsMatch(cus.PhoneNumber, @"^\d+$"))
            {
                return false;
            }
            CustomerModel customer = new CustomerModel();
            customer.Id = cus.Id;
            customer.Name = cus.Name;
            customer.Email = cus.Email;
            customer.PhoneNumber = cus.PhoneNumber;
            customer.Notes = cus.Notes;
            customer.reamkeName = cus.reamkeName;
            customer.country = cus.country;
            // The copied gender is replaced straight away by the value derived from the radio
            // flags below.
            customer.gender = cus.gender;
            if(cus.mIsChecked)
            {
                customer.gender = 0;
            }
            else
            {
                customer.gender = 1;
            }
            customer.grade = cus.grade;
            customer.orderStage = cus.orderStage;
            customer.saleStage = cus.saleStage;
            customer.mediaSources = cus.mediaSources;
            customer.customTags = cus.customTags;
            customer.company = cus.company;
            customer.position = cus.position;
            customer.remake = cus.remake;
            // updated_at takes the local clock, while created_at is carried over from the loaded
            // row.
            customer.updated_at = DateTime.Now;
            customer.created_at = cus.createdAt;
            customer.UserId = cus.userId;
            customer.parentId = cus.parentId;
            if(type == "1")
            {
                customer.isShare = cus.isShare;
            }
            else if(type == "2")
            {
                customer.isShare = 0;
            }
            else if (type == "3")
            {
                customer.isShare = 1;
            }
            else
            {
                customer.isShare = cus.isShare;
            }
            customer.application = cus.application;
            customer.position = cus.position;
            // Init is started without awaiting it. The update result returns while the reload may
            // still be running.
            bool flag = await cusTomerService.UpdateCus(customer);
            Init();
            return flag;

        }

        /// <summary>
        /// Deletes the row behind SelectedValue by its Id, then starts Init without awaiting it and
        /// returns the service's result.
        /// </summary>
        public async Task<bool> DeleteCustomer()
        {
            int id = SelectedValue.Id;
            bool flag = await cusTomerService.DeleteCus(id);
            Init();
            return flag;
        }


        /// <summary>
        /// Runs a search with the same three filters and ConcatType but no offset or limit, so
        /// every match is listed. TotalItems is not updated. As async void, callers cannot await it
        /// or catch its exceptions.
        /// </summary>
        public async void serachCusTomer()
        {
            var page = CurrentPage;
            CustomerModel customerModel = new CustomerModel();
            customerModel.Name = Name;
            customerModel.country = Country;
            customerModel.Email = Email;
            if (CustomerModels != null)
            {
                CustomerModels.Clear();
            }
            // Rows are mapped field by field exactly as in getCustomeList, including the
            // gender-to-radio mapping.
            List<CustomerModel> customer = await cusTomerService.serachCusTomerList(customerModel, ConcatType, userid);
            List<CusTomerModelVM> cusTomerModelVMs = new List<CusTomerModelVM>();
            foreach (CustomerModel c in customer)
            {
 CusTomerModelVM cusTomerModelVM = new CusTomerModelVM();
                cusTomerModelVM.Name = c.Name;
                cusTomerModelVM.Email = c.Email;
                cusTomerModelVM.PhoneNumber = c.PhoneNumber;
                cusTomerModelVM.Id = c.Id;
                cusTomerModelVM.Notes = c.Notes;
                cusTomerModelVM.reamkeName = c.reamkeName;
                cusTomerModelVM.country = c.country;
                cusTomerModelVM.gender = c.gender;
                if (c.gender == 0)
                {
                    cusTomerModelVM.mIsChecked = true;
                }
                else
                {
                    cusTomerModelVM.IsChecked = true;
                }
                cusTomerModelVM.grade = c.grade;
                cusTomerModelVM.orderStage = c.orderStage;
                cusTomerModelVM.saleStage = c.saleStage;
                cusTomerModelVM.mediaSources = c.mediaSources;
                cusTomerModelVM.customTags = c.customTags;
                cusTomerModelVM.company = c.company;
                cusTomerModelVM.position = c.position;
                cusTomerModelVM.remake = c.remake;
                cusTomerModelVM.createdAt = c.created_at;
                cusTomerModelVM.userId = c.UserId;
                cusTomerModelVM.parentId = c.parentId;
                cusTomerModelVM.isShare = c.isShare;
                cusTomerModelVM.application = c.application;
                cusTomerModelVM.position = c.position;
                cusTomerModelVMs.Add(cusTomerModelVM);
            }
            CustomerModels = cusTomerModelVMs;
        }
        /// <summary>
        /// Lists one label per day of the current month, built from today's date. For example,
        /// February in a non-leap year gives 28 labels, 1日 to 28日. The month loaders also use its
        /// Count as their bucket total.
        /// </summary>
        public static Collection<string> GetDaysOfCurrentMonth()
        {
            // 获取当前日期
            DateTime today = DateTime.Today;
            // 获取当前月份的第一天
            DateTime firstDayOfCurrentMonth = new DateTime(today.Year, today.Month, 1);
            // 获取当前月份的最后一天
            DateTime lastDayOfCurrentMonth = firstDayOfCurrentMonth.AddMonths(1).AddDays(-1);

            // 创建集合存储日期
            Collection<string> days = new Collection<string>();

            // 遍历当前月份的每一天，并将其添加到集合中
            for (DateTime date = firstDayOfCurrentMonth; date <= lastDayOfCurrentMonth; date = date.AddDays(1))
            {
                // The label is the day number followed by 日, with no leading zero, so the ninth is
                // 9日.
                days.Add(date.Day.ToString()+"日");
            }

            // 返回集合
            return days;
        }






    }
}
