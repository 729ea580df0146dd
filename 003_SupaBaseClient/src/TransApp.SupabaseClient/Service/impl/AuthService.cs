/*
 * Wraps the shared Supabase client's auth API for sign-in, sign-up, one-time codes, session
 * restore, password reset and user lookup, and also reads route rows and writes exception records
 * to the database. Every method except WriteToDB passes straight through to the library and lets
 * its exceptions reach the caller. Auth state lives in the shared client, so WriteToDB tags
 * records with whoever signed in last.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase;
using Supabase.Gotrue;
using Supabase.Gotrue.Constants;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;

namespace TransApp.SupabaseClient.Service.impl
{
    public class AuthService : IAuthService
    {
        private Supabase.Client supabase;

        public AuthService(Supabase.Client supabase)
        {
            this.supabase = supabase;
        }

        public async Task<Session> SignIn(string email, string password)
        {
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            return System.Text.RegularExpressions.Regex.IsMatch(email, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            ? await supabase.Auth.SignIn(email, password)
            :await supabase.Auth.SignIn($"{email}@local.app", password);
        }

        public async Task<bool> EmailSignUp(string email, string password)
        {
            // Returns true whenever SignUp completes without throwing; the returned session is not
            // inspected.
            await supabase.Auth.SignUp(email, password);
            return true;
        }

        public async Task<bool> SignInWithOtp(string email)
        {
            await supabase.Auth.SignInWithOtp(new SignInWithPasswordlessEmailOptions(email)
            {
                FlowType = OAuthFlowType.PKCE

            });
            return true;
        }

        public async Task<Session> EmailVerifyOTP(string email, string otp)
        {
            return (await supabase.Auth.VerifyOTP(email, otp, EmailOtpType.Email))!;
        }

        public async Task<Session> RefreshSession(string accessToken, string refreshToken)
        {
            // The false argument is the library's force-refresh flag, so setting the session does
            // not force an immediate token refresh.
            return await supabase.Auth.SetSession(accessToken, refreshToken,false);
        }

        public async Task<bool> ResetPasswordForEmail(string email)
        {
            return await supabase.Auth.ResetPasswordForEmail(email);
        }

        public async Task<User> GetUser(string accessToken)
        {
            return await supabase.Auth.GetUser(accessToken);
        }

        public async Task<List<TransRouteModel>> GetRouteList()
        {
            return (await supabase.From<TransRouteModel>().Get()).Models;
        }


        /// <summary>
        /// Saves the exception's message, stack trace and UTC time, plus the signed-in user's id
        /// and email when there is one; a failure while saving is only printed to the console.
        /// </summary>
        public async void WriteToDB(Exception ex)
        {
            try
            {
                UserExceptionModel userExceptionModel = new UserExceptionModel()
                {
                    message = ex.Message,
                    stack_trace = ex.StackTrace,
                    created_at = DateTime.UtcNow,
                };

                if (this.supabase.Auth.CurrentUser != null)
                {
                    userExceptionModel.user_id = this.supabase.Auth.CurrentUser.Id;
                    userExceptionModel.user_name = this.supabase.Auth.CurrentUser.Email;
                }

                userExceptionModel.app_version = "Web";

                await supabase.From<UserExceptionModel>().Insert(userExceptionModel);
            }
            catch (Exception ex2)
            {
                Console.WriteLine("WriteToDB");
                Console.WriteLine(ex2.Message);
                Console.WriteLine(ex2.StackTrace);
            }
        }
    }
}
