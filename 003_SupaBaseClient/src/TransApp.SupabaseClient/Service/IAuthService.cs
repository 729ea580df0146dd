/*
 * Declares authentication built on Supabase Gotrue types: password and OTP sign-in return a
 * Session, sign-up and reset report a flag, sessions refresh from both tokens, users resolve from
 * an access token, plus route listing and exception logging.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Supabase.Gotrue;
using TransApp.SupabaseClient.Models;

namespace TransApp.SupabaseClient.Service
{
    public interface IAuthService
    {
        Task<Session> SignIn(string email, string password);
        Task<bool> EmailSignUp(string email, string password);
        Task<bool> SignInWithOtp(string email);
        Task<Session> EmailVerifyOTP(string email, string otp);
        Task<Session> RefreshSession(string accessToken, string refreshToken);
        Task<bool> ResetPasswordForEmail(string email);
        Task<User> GetUser(string accessToken);
        Task<List<TransRouteModel>> GetRouteList();
        void WriteToDB(Exception ex);
    }
}
