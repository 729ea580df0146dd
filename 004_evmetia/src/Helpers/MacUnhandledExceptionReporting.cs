/*
 * Writes an unhandled exception and its context to the console, then starts an insert of a
 * UserExceptionModel row through the Supabase client resolved from the IoC container. The user's
 * id and email are added only when someone is signed in. Report does not wait for the insert.
 */
using System;
using TransApp.Core.Models;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Models;

namespace WelvoTecApp.OSX
{
    internal static class MacUnhandledExceptionReporting
    {
        internal static void Report(Exception ex, string context)
        {
            // The context appears only in the console; the stored row holds message, stack trace,
            // time and version.
            Console.WriteLine(context);
            Console.WriteLine(ex.Message);
            Console.WriteLine(ex.StackTrace);
            WriteToDb(ex);
        }

        /// <summary>
        /// Being async void, this cannot be awaited by Report; failures in resolving the client or
        /// inserting are printed and swallowed here.
        /// </summary>
        private static async void WriteToDb(Exception ex)
        {
            try
            {
                var supabase = IocUtil.Instance.Resolve<Supabase.Client>();
                var exInfo = new UserExceptionModel
                {
                    message = ex.Message,
                    stack_trace = ex.StackTrace,
                    created_at = DateTime.UtcNow,
                    app_version = "1.2.6"
                };
                if (supabase.Auth.CurrentUser != null)
                {
                    exInfo.user_id = supabase.Auth.CurrentUser.Id;
                    exInfo.user_name = supabase.Auth.CurrentUser.Email;
                }
                await supabase.From<UserExceptionModel>().Insert(exInfo);
            }
            catch (Exception e)
            {
                Console.WriteLine("WriteToDB");
                Console.WriteLine(e.Message);
                Console.WriteLine(e.StackTrace);
            }
        }
    }
}
