/*
 * Backs the welcome screen's sign-in, registration and password-reset forms, and keeps a local
 * list of saved accounts that the user can pick from or remove. The constructor takes the shared
 * Supabase client from the IoC container and builds the services. It loads the saved account
 * records newest first into UserNameList and pre-fills the form from the most recently updated
 * one. SignIn, AutoLoginAsync and EmailVerifyOTP each store an account record, then set
 * CurrentUserUtil.Instance.CurrentUser. SignIn and AutoLoginAsync also load or create per-user
 * settings and report client details. Errors are mapped to dialog text by matching substrings of
 * exception messages, and these methods report failure by returning false.
 */
using System;
using System.Collections.Generic;
using CPF;
using CPF.Controls;
using CPF.Drawing;
using System.Runtime.InteropServices;
using TransApp.Core.Models;
using TransApp.Core.Service;
using TransApp.Core.Service.impl;
using TransApp.Core.Utils;
using TransApp.SupabaseClient.Service.impl;
using TransApp.SupabaseClient.Service;
using Supabase;
using RestSharp;
using Supabase.Gotrue;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Security.AccessControl;
using TransApp.Utils;
using System.Timers;
using Velopack;
using Velopack.Sources;
using CPF.Threading;
using TransApp.SupabaseClient.Models;
using Velopack.Locators;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel.Design;

namespace TransApp.ViewModel
{
    /// <summary>
    /// Bindable properties live in the CpfObject value store through GetValue/SetValue. Plain
    /// fields hold the services and the account chosen for auto-login.
    /// </summary>
    public class WelcomeVM : CpfObject
    {

        /// <summary>
        /// Wraps the Supabase client from the constructor. It handles password sign-in, OTP send
        /// and verify, sign-up, password reset and session refresh.
        /// </summary>
        private IAuthService authService;
        /// <summary>
        /// Local store of saved account records. The records created in this class use the user
        /// name or email as ID, so lookups by ID here pass a user name.
        /// </summary>
        private IAccessTokenService accessTokenService = null;
        private IUserProfilesService userProfilesService = null;

        /// <summary>
        /// Per-user settings store keyed by the Supabase user id. It is read or seeded after each
        /// successful sign-in.
        /// </summary>
        private ISystemSettingService systemSettingService = null;

        /// <summary>
        /// ID of the account record with the latest update time, captured once in the constructor.
        /// AutoLoginAsync only ever tries this account, and it stays null when nothing is stored.
        /// </summary>
        private string userLogin;

        public WelcomeVM()
        {
            // The auth and profile services share this one client instance, so both talk to the
            // same session.
            var supabase = IocUtil.Instance.Resolve<Supabase.Client>();

            authService = new AuthService(supabase);

            accessTokenService = new AccessTokenService();

            userProfilesService = new UserProfilesService(supabase);

            systemSettingService = new SystemSettingService();

            // Three panel flags start true, while phoneLoginPanel keeps the default false.
            emailLoginPanel = true;
            emailPanel = true;
            FoeGetPasswordEmailPanel = true;
            Globals.Instance.getRootes();
      

            if (accessTokenService != null)
            {
                var accessTokenModels = accessTokenService.GetAccessTokenModelList();
                // The collection must exist before LoadData adds entries to it.
                UserNameList = new Collection<WelcomeItemVM>();

                LoadData(accessTokenModels);

                // Assigning UserName below also triggers LoadSavedPassword through its
                // PropertyChanged attribute. That handler copies the record's Password and
                // RememberPassword before the explicit branch here runs.
                userLogin = accessTokenService.GetIdByLastUpdateTime();
                System.Console.WriteLine(userLogin);
                if (userLogin != null)
                {
                    var accessTokenModel = accessTokenService.GetAccessTokenModelById(userLogin);
                    if (accessTokenModel != null)
                    {
                        UserName = accessTokenModel.UserName;
                        // The explicit copy runs only for records saved with RememberPassword.
                        // Records saved without it hold an empty password.
                        if (accessTokenModel.RememberPassword == true)
                        {
                            Password = accessTokenModel.Password;
                            RememberPassword = accessTokenModel.RememberPassword;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Sorts the caller's list in place, newest first, because b is compared with a. For
        /// example, records updated at 10:00 and 12:00 come out as 12:00 then 10:00. Each entry's
        /// time is shown as year-month-day and 24-hour time to the second.
        /// </summary>
        private void LoadData(List<AccessTokenModel> accessTokenModels)
        {

            accessTokenModels.Sort((a, b) =>
            {
                return b.LastUpdateTime.CompareTo(a.LastUpdateTime);
            });

            foreach (var tokenModel in accessTokenModels)
            {
                UserNameList.Add(new WelcomeItemVM
                {
                    UserName = tokenModel.UserName,
                    LastUpdateTime = tokenModel.LastUpdateTime.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
        }

        /// <summary>
        /// Saved accounts shown on the welcome screen. SignIn and EmailVerifyOTP append to it, and
        /// RemoveUserItem removes from it.
        /// </summary>
        public Collection<WelcomeItemVM> UserNameList
        {
            get => GetValue<Collection<WelcomeItemVM>>();
            set => SetValue(value);
        }

        /// <summary>
        /// Runs when UserName changes, for example when a saved account is picked. It looks up the
        /// record whose ID equals the new name and copies its password and remember flag. An
        /// unknown or non-string name leaves Password and RememberPassword as they were.
        /// </summary>
        [PropertyChanged(nameof(UserName))]
        private void LoadSavedPassword(object newValue, object oldValue, PropertyMetadataAttribute attribute)
        {
            if (newValue != null && newValue is string)
            {
                var userName = (string)newValue;
                if (userName != null)
                {
                    var accessTokenModel = accessTokenService.GetAccessTokenModelById(userName);
                    if (accessTokenModel != null)
                    {
                        Password = accessTokenModel.Password;

                        RememberPassword = accessTokenModel.RememberPassword;

                    }
                }
            }
        }

        /// <summary>
        /// Defaults to true through PropertyMetadata, while the other bool properties start false
        /// unless set.
        /// </summary>
        [PropertyMetadata(true)]
        public bool LightOrDark
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        public string UserName
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string Password
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// The Res* properties feed the registration form. ResPassword2 is the confirmation entry
        /// that EmailSignUpCheck compares with ResPassword.
        /// </summary>
        public string ResUserName
        {
            get => (string)GetValue();
            set => SetValue(value);
        }
        public string ResPassword
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string ResCode
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string ResPassword2
        {
            get => (string)GetValue();
            set => SetValue(value);
        }
        /// <summary>
        /// Email entered on the password-reset form and passed to ResetPasswordForEmail.
        /// </summary>
        public string ForGetUserName
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string Phone
        {
            get => (string)GetValue();
            set => SetValue(value);
        }

        public string Otp
        {
            get => (string)GetValue();
            set => SetValue(value);
        }
        public string Content
        {
            get => (string)GetValue();
            set
            {
                SetValue(value);
            }
        }

        public bool emailPanel
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        public bool FoeGetPasswordEmailPanel
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        public bool phoneLoginPanel
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        public bool emailLoginPanel
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// Decides whether SignIn stores the real password or an empty one in the saved record.
        /// </summary>
        public bool RememberPassword
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// Stored into the saved record, and AutoLoginAsync reads it back from there on a later
        /// start.
        /// </summary>
        public bool AutoLogin
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        public bool IsCheckedAgree
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        [PropertyMetadata(false)]
        public bool ResIsCheckedAgree
        {
            get => (bool)GetValue();
            set => SetValue(value);
        }

        /// <summary>
        /// Only ever turns RememberPassword on, and only while AutoLogin is false. It never clears
        /// the flag.
        /// </summary>
        public void selectEdRememberPassword()
        {
            if (AutoLogin == false)
            {
                RememberPassword = true;
            }
        }

        /// <summary>
        /// Password sign-in. It needs the agreement box ticked, then authenticates and saves or
        /// updates the account record. It then sets the current user, applies or seeds the user's
        /// settings and reports client details. Any exception ends in a dialog and false. A message
        /// containing "Invalid login credentials" gets the wrong-credentials text.
        /// </summary>
        public async Task<bool> SignIn()
        {
            try
            {
                // 检查是否已经阅读并同意协议
                if (!IsCheckedAgree)
                {
                    MessageBox.Show(T.L("Login", "请先勾选并同意"), null, null);
                    return false;
                }

                // An authentication failure throws here, so nothing is saved for a failed attempt.
                var result = await authService.SignIn(UserName, Password);

                // Whether a record already exists decides between update and add. Only a new
                // record gets a new UserNameList entry.
                var TokenModel = accessTokenService.GetAccessTokenModelById(UserName);

                // With RememberPassword on, the real password is saved. Otherwise the else branch
                // saves an empty string, which LoadSavedPassword later copies into Password.
                if (RememberPassword)
                {
                    var accessTokenModel = new AccessTokenModel();
                    accessTokenModel.ID = UserName;
                    accessTokenModel.UserName = UserName;
                    accessTokenModel.Password = Password;
                    accessTokenModel.RememberPassword = RememberPassword;
                    accessTokenModel.userId = result.User.Id;
                    accessTokenModel.AccessToken = result.AccessToken;

                    accessTokenModel.RefreshToken = result.RefreshToken;

                    // Inside this block only the AutoLogin flag adds anything new. The token and
                    // id fields receive the same values already set above, so without AutoLogin
                    // the saved flag keeps the model's default.
                    if (AutoLogin)
                    {
                        accessTokenModel.AutoLogin = AutoLogin;

                        accessTokenModel.AccessToken = result.AccessToken;

                        accessTokenModel.RefreshToken = result.RefreshToken;

                        accessTokenModel.userId = result.User.Id;

                    }

                    // The update path skips the list because an entry for this user name is
                    // already shown.
                    if (TokenModel != null)
                    {
                        accessTokenService.UpdateAccessToken(accessTokenModel);
                        TokenModel = accessTokenModel;
                    }
                    else
                    {
                        accessTokenService.AddAccessToken(accessTokenModel);
                        TokenModel = accessTokenModel;
                        UserNameList.Add(new WelcomeItemVM
                        {
                            UserName = TokenModel.UserName,
                            LastUpdateTime = TokenModel.LastUpdateTime.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                    }


                    
                }
                else
                {
                    var accessTokenModel = new AccessTokenModel();
                    accessTokenModel.ID = UserName;
                    accessTokenModel.RememberPassword = RememberPassword;
                    accessTokenModel.AutoLogin = AutoLogin;
                    accessTokenModel.UserName = UserName;
                    accessTokenModel.Password = "";

                    accessTokenModel.AccessToken = result.AccessToken;

                    accessTokenModel.RefreshToken = result.RefreshToken;

                    accessTokenModel.userId = result.User.Id;

                    // Same add-or-update rule as the remember branch, but this record stores
                    // AutoLogin whatever its value.
                    if (TokenModel != null)
                    {
                        accessTokenService.UpdateAccessToken(accessTokenModel);
                        TokenModel = accessTokenModel;
                    }
                    else
                    {
                        accessTokenService.AddAccessToken(accessTokenModel);
                        TokenModel = accessTokenModel;
                        UserNameList.Add(new WelcomeItemVM
                        {
                            UserName = TokenModel.UserName,
                            LastUpdateTime = TokenModel.LastUpdateTime.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                    }
                }

                // The parent value comes from the remote profile, and a missing profile leaves it
                // unset on the current user record.
                TokenModel.userId = result.User.Id;
                UserProfilesModel userProfilesModel = await userProfilesService.UserProfilesModelById(TokenModel.userId);
                if (userProfilesModel != null)
                {
                    TokenModel.parent = userProfilesModel.parent;
                }

                CurrentUserUtil.Instance.CurrentUser = TokenModel;

                // With no stored settings, the current CurrentUserUtil values are saved as the
                // user's settings, with ID and UserId both set to the user id. With stored
                // settings, they are applied to CurrentUserUtil and the app list is reloaded. The
                // culture is only replaced when one is stored.
                var systemSettingModel = systemSettingService.GetSystemSetting(TokenModel.userId);
                if (systemSettingModel == null)
                {
                    systemSettingModel = new SystemSettingModel();
                    systemSettingModel.LandscapeMode = CurrentUserUtil.Instance.LandscapeMode;
                    systemSettingModel.DayMode = CurrentUserUtil.Instance.DayMode;
                    systemSettingModel.ID = TokenModel.userId;
                    systemSettingModel.UserId = TokenModel.userId;
                    systemSettingModel.IsGroupView = CurrentUserUtil.Instance.IsGroupView;
                    systemSettingService.AddSystemSetting(systemSettingModel);
                }
                else
                {
                    CurrentUserUtil.Instance.LandscapeMode = systemSettingModel.LandscapeMode;
                    CurrentUserUtil.Instance.DayMode = systemSettingModel.DayMode;
                    CurrentUserUtil.Instance.IsGroupView = systemSettingModel.IsGroupView;
                    CurrentUserUtil.Instance.ReloadAppList(systemSettingModel.IsGroupView);
                    if (systemSettingModel.GlobalCultureName != null)
                    {
                        Globals.Instance.GlobalCultureName = systemSettingModel.GlobalCultureName;
                    }

                }

                // 更新用户最近登录信息
                await UpdateUserClientInfoAsync(TokenModel.userId);

                return true;
            }
            catch (Exception ex)
            {
                // The match is on message text, so any wording other than this substring falls to
                // the generic branch, which shows the raw message.
                if (ex.Message.Contains("Invalid login credentials"))
                {
                    MessageBox.Show("用户名或密码错误！");
                    return false;
                }
                else
                {
                    MessageBox.Show(ex.Message);
                    System.Console.WriteLine(ex.StackTrace);
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks the registration form in order and stops at the first failure with a dialog. The
        /// order is agreement box, non-empty email, email shape, non-empty password, length of at
        /// least 6, then matching confirmation.
        /// </summary>
        public bool EmailSignUpCheck()
        {
            // 检查是否已经阅读并同意协议
            if (!ResIsCheckedAgree)
            {
                MessageBox.Show(T.L("Login", "请先勾选并同意"), null, null);
                return false;
            }

            if (ResUserName == "" || ResUserName == null)
            {
                MessageBox.Show("请输入邮箱账号！");
                return false;
            }
            // 简单的电子邮件格式验证
            string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            if (!Regex.IsMatch(ResUserName, pattern, RegexOptions.IgnoreCase))
            {
                MessageBox.Show("请输入正确的邮箱！");
                return false;
            }

            if (ResPassword == "" || ResPassword == null)
            {
                MessageBox.Show("请输入密码！");
                return false;
            }

            // Counts UTF-16 characters, so "12345" (5) is rejected and "123456" passes.
            if (ResPassword.Length < 6)
            {
                MessageBox.Show("密码应至少包含6个字符！");
                return false;
            }

            // The comparison is exact and case-sensitive.
            if (ResPassword != ResPassword2)
            {
                MessageBox.Show("两次输入的密码不一致！");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Confirms the emailed code for ResUserName. On success it creates the remote profile,
        /// saves a local account record keyed by the email and makes that record the current user.
        /// A null result returns false with no dialog.
        /// </summary>
        public async Task<bool> EmailVerifyOTP()
        {
            try
            {

                var result = await authService.EmailVerifyOTP(ResUserName, ResCode);
                if (result != null)
                {
                    //拼写UserProfiles
                    UserProfilesModel userProfilesModel = new UserProfilesModel();
                    // The new profile uses the email as both user name and full name. It starts
                    // with 8000 available characters and 20000 available tokens.
                    userProfilesModel.Id = result.User.Id;
                    userProfilesModel.userName = result.User.Email;
                    userProfilesModel.created_at = result.CreatedAt;
                    userProfilesModel.fullName = result.User.Email;
                    userProfilesModel.email = result.User.Email;
                    int monthlyUsageLimit = 8000;
                    userProfilesModel.available_characters = monthlyUsageLimit;
                    userProfilesModel.available_token = 20000;
                    //尝试插入UserProfiles表
                    await userProfilesService.Insert(userProfilesModel);

                    AccessTokenModel accessTokenModel = new AccessTokenModel();
                    accessTokenModel.ID = result.User.Email;
                    accessTokenModel.UserName = result.User.Email;
                    // The registration password is saved whatever RememberPassword says, unlike in
                    // SignIn.
                    accessTokenModel.Password = ResPassword;
                    accessTokenModel.RememberPassword = RememberPassword;
                    accessTokenModel.userId = result.User.Id;
                    accessTokenModel.AccessToken = result.AccessToken;
                    accessTokenModel.RefreshToken = result.RefreshToken;

                    if (AutoLogin)
                    {
                        accessTokenModel.AutoLogin = AutoLogin;
                    }
                    // Updates when a record for this email already exists. Otherwise it adds one
                    // and shows it in the list.
                    if (accessTokenService.GetAccessTokenModel(accessTokenModel.UserName) != null)
                    {
                        CurrentUserUtil.Instance.CurrentUser = accessTokenModel;
                        accessTokenService.UpdateAccessToken(accessTokenModel);
                    }
                    else
                    {
                        accessTokenService.AddAccessToken(accessTokenModel);
                        CurrentUserUtil.Instance.CurrentUser = accessTokenModel;
                        UserNameList.Add(new WelcomeItemVM
                        {
                            UserName = accessTokenModel.UserName,
                            LastUpdateTime = default(DateTime).ToString("yyyy-MM-dd HH:mm:ss")
                        });

                    }

                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // The checks run in order, and the first matching substring wins. A message
                // containing both "422" and "400" therefore gets the 422 text, and "otp_expired"
                // is tested before either.
                if (ex.Message.Contains("otp_expired"))
                {
                    MessageBox.Show("验证码过期！");
                    return false;
                }
                else if (ex.Message.Contains("422"))
                {
                    MessageBox.Show("密码应至少包含6个字符！");
                    return false;
                }
                else if (ex.Message.Contains("23503"))
                {
                    MessageBox.Show("该邮箱已经注册过啦！");
                    return false;
                }
                else if (ex.Message.Contains("400"))
                {
                    MessageBox.Show("电子邮件地址未经授权，无法使用！");
                    return false;
                }
                else if (ex.Message.Contains("Unable to validate email address: invalid format"))
                {
                    MessageBox.Show("无法验证电子邮件地址：格式无效！");
                    return false;
                }
                else
                {
                    MessageBox.Show(ex.Message);
                    System.Console.WriteLine(ex.StackTrace);
                    return false;
                }
            }
        }

        /// <summary>
        /// Asks the auth service to send a one-time code to ResUserName. True only means the
        /// request did not throw, and failures are mapped to dialogs the same way as in
        /// EmailVerifyOTP.
        /// </summary>
        public async Task<bool> SignInWithOtp()
        {
            try
            {
                await authService.SignInWithOtp(ResUserName);
                return true;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("422"))
                {
                    MessageBox.Show("密码应至少包含6个字符！");
                    return false;
                }
                else if (ex.Message.Contains("400"))
                {
                    MessageBox.Show("电子邮件地址未经授权，无法使用！");
                    return false;
                }
                else if (ex.Message.Contains("Unable to validate email address: invalid format"))
                {
                    MessageBox.Show("无法验证电子邮件地址：格式无效！");
                    return false;
                }
                else
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Registers ResUserName with ResPassword. An error containing "user_already_exists"
        /// returns false with no dialog, so the caller must handle that case itself.
        /// </summary>
        public async Task<bool> EmailSignUp()
        {
            try
            {
                await authService.EmailSignUp(ResUserName, ResPassword);
                return true;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("user_already_exists"))
                {
                    return false;
                }
                else if (ex.Message.Contains("422"))
                {
                    MessageBox.Show("密码应至少包含6个字符！");
                    return false;
                }
                else if (ex.Message.Contains("400"))
                {
                    MessageBox.Show("电子邮件地址未经授权，无法使用！");
                    return false;
                }
                else if (ex.Message.Contains("Unable to validate email address: invalid format"))
                {
                    MessageBox.Show("无法验证电子邮件地址：格式无效！");
                    return false;
                }
                else
                {
                    MessageBox.Show(ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// The empty-email check sits inside the try, and the auth service's own bool is returned
        /// as is. Errors matching neither substring return false silently.
        /// </summary>
        public async Task<bool> ResetPasswordForEmail()
        {
            try
            {
                if (ForGetUserName == "" || ForGetUserName == null)
                {
                    MessageBox.Show("请输入邮箱账号！");
                    return false;
                }
                return await authService.ResetPasswordForEmail(ForGetUserName);

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("400"))
                {
                    MessageBox.Show("电子邮件地址未经授权，无法使用！");
                    return false;
                }
                else if (ex.Message.Contains("Unable to validate email address: invalid format"))
                {
                    MessageBox.Show("无法验证电子邮件地址：格式无效！");
                    return false;
                }
                else
                {
                    return false;
                }

            }

        }

        /// <summary>
        /// Runs only for the account captured in userLogin, and only when its record has AutoLogin
        /// set and a non-empty access token. It awaits Globals.Instance.AutoUpdate first. It then
        /// tries a session refresh and falls back to a full password sign-in with the stored
        /// credentials. Any exception, or a missing record, ends in false.
        /// </summary>
        public async Task<bool> AutoLoginAsync()
        {
            try
            {
                if (userLogin != null)
                {
                    var accessTokenModel = accessTokenService.GetAccessTokenModelById(userLogin);
                    if (accessTokenModel != null)
                    {
                        if (accessTokenModel.AutoLogin == true)
                        {
                            await Globals.Instance.AutoUpdate();

                            var accessToken = accessTokenModel.AccessToken;

                            if (!string.IsNullOrEmpty(accessToken))
                            {

                                // A null result means the refresh failed, and that sends control
                                // to the password sign-in branch below.
                                var refreshedToken = await RefreshAccessTokenAsync(accessToken, accessTokenModel.RefreshToken);
                                if (refreshedToken != null)
                                {
                                    // The refreshed token is set only on this in-memory record,
                                    // because the refresh branch never calls UpdateAccessToken.
                                    accessTokenModel.AccessToken = refreshedToken;
                                    System.Console.WriteLine("Auto-login successful!");

                                    CurrentUserUtil.Instance.CurrentUser = accessTokenModel;
                                    // Same load-or-seed settings step as in SignIn.
                                    var systemSettingModel = systemSettingService.GetSystemSetting(accessTokenModel.userId);
                                    if (systemSettingModel == null)
                                    {
                                        systemSettingModel = new SystemSettingModel();
                                        systemSettingModel.LandscapeMode = CurrentUserUtil.Instance.LandscapeMode;
                                        systemSettingModel.DayMode = CurrentUserUtil.Instance.DayMode;
                                        systemSettingModel.ID = accessTokenModel.userId;
                                        systemSettingModel.UserId = accessTokenModel.userId;
                                        systemSettingModel.IsGroupView = CurrentUserUtil.Instance.IsGroupView;
                                        systemSettingService.AddSystemSetting(systemSettingModel);
                                    }
                                    else
                                    {
                                        CurrentUserUtil.Instance.LandscapeMode = systemSettingModel.LandscapeMode;
                                        CurrentUserUtil.Instance.DayMode = systemSettingModel.DayMode;
                                        CurrentUserUtil.Instance.IsGroupView = systemSettingModel.IsGroupView;
                                        CurrentUserUtil.Instance.ReloadAppList(systemSettingModel.IsGroupView);
                                        if (systemSettingModel.GlobalCultureName != null)
                                        {
                                            Globals.Instance.GlobalCultureName = systemSettingModel.GlobalCultureName;
                                        }

                                    }
                                    // 更新用户最近登录信息
                                    await UpdateUserClientInfoAsync(accessTokenModel.userId);

                                    return true;
                                }
                                else
                                {
                                    // Falls back to the stored password. A record saved without
                                    // RememberPassword holds an empty string here, and a failing
                                    // sign-in throws into the catch, giving false.
                                    var result = await authService.SignIn(accessTokenModel.UserName, accessTokenModel.Password);
                                    System.Console.WriteLine(result.RefreshToken);

                                    // A fresh record keeps the stored credentials and flags and
                                    // takes the new tokens and user id. It replaces the stored
                                    // record through UpdateAccessToken.
                                    AccessTokenModel signedInModel = new AccessTokenModel();
                                    signedInModel.ID = accessTokenModel.UserName;
                                    signedInModel.UserName = accessTokenModel.UserName;
                                    signedInModel.Password = accessTokenModel.Password;
                                    signedInModel.RememberPassword = accessTokenModel.RememberPassword;
                                    signedInModel.userId = result.User.Id;
                                    signedInModel.AccessToken = result.AccessToken;
                                    signedInModel.RefreshToken = result.RefreshToken;

                                    UserProfilesModel userProfilesModel = await userProfilesService.UserProfilesModelById(signedInModel.userId);
                                    if (userProfilesModel != null)
                                    {
                                        signedInModel.parent = userProfilesModel.parent;
                                    }

                                    CurrentUserUtil.Instance.CurrentUser = signedInModel;
                                    signedInModel.AutoLogin = accessTokenModel.AutoLogin;

                                    accessTokenService.UpdateAccessToken(signedInModel);

                                    var systemSettingModel = systemSettingService.GetSystemSetting(signedInModel.userId);
                                    if (systemSettingModel == null)
                                    {
                                        systemSettingModel = new SystemSettingModel();
                                        systemSettingModel.LandscapeMode = CurrentUserUtil.Instance.LandscapeMode;
                                        systemSettingModel.DayMode = CurrentUserUtil.Instance.DayMode;
                                        systemSettingModel.ID = signedInModel.userId;
                                        systemSettingModel.UserId = signedInModel.userId;
                                        systemSettingModel.IsGroupView = CurrentUserUtil.Instance.IsGroupView;
                                        systemSettingService.AddSystemSetting(systemSettingModel);
                                    }
                                    else
                                    {
                                        CurrentUserUtil.Instance.LandscapeMode = systemSettingModel.LandscapeMode;
                                        CurrentUserUtil.Instance.DayMode = systemSettingModel.DayMode;
                                        CurrentUserUtil.Instance.IsGroupView = systemSettingModel.IsGroupView;
                                        CurrentUserUtil.Instance.ReloadAppList(systemSettingModel.IsGroupView);
                                        if (systemSettingModel.GlobalCultureName != null)
                                        {
                                            Globals.Instance.GlobalCultureName = systemSettingModel.GlobalCultureName;
                                        }
                                    }
                                    System.Console.WriteLine("Token expired or invalid. Please log in again.");
                                    // 更新用户最近登录信息
                                    await UpdateUserClientInfoAsync(signedInModel.userId);

                                    return true;
                                }
                            }
                            else
                            {
                                System.Console.WriteLine("No stored token. Please log in.");
                                return false;
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                System.Console.WriteLine(ex.StackTrace);
                return false;
            }
            // Reached when userLogin is null or no record matches it.
            return false;
        }

        // 新增：更新用户最近登录信息
        private async Task UpdateUserClientInfoAsync(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return;
            try
            {
                string registrationIp = string.Empty;
                // The IP lookup has its own try, so a timeout or network error leaves
                // registrationIp empty and the update still runs.
                try
                {
                    using (var client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(5);
                        // The TRANSAPP_IPIFY_URL environment variable overrides the default URL.
                        // The request gives up after 5 seconds.
                        registrationIp = await client.GetStringAsync(Environment.GetEnvironmentVariable("TRANSAPP_IPIFY_URL") ?? "https://api.ipify.org");
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("GetPublicIP failed: " + ex.Message);
                }
                await userProfilesService.UpdateClientInfo(userId, "1.2.6", RuntimeInformation.OSDescription, registrationIp);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("UpdateUserClientInfoAsync failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the new access token, or null when the session, its user or the user's email is
        /// missing, or when anything throws. Only the access token leaves this method, so callers
        /// keep their old refresh token.
        /// </summary>
        public async Task<string> RefreshAccessTokenAsync(string accessToken, string refreshToken)
        {
            try
            {

                var session = await authService.RefreshSession(accessToken, refreshToken);

                // Check if the session is valid
                if (session == null || session.User == null || session.User.Email == null)
                {
                    System.Console.WriteLine("Token is invalid or expired: " + session);
                    return null;
                }
                else
                {
                    System.Console.WriteLine("Token is valid. User ID: " + session);
                    return session.AccessToken;
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Click handler for removing a saved account. It acts only when the sender is a TextBlock
        /// whose DataContext is the list item. It deletes the stored record for that user name when
        /// one exists, and then removes the item from UserNameList either way.
        /// </summary>
        public void RemoveUserItem(CpfObject obj, RoutedEventArgs eventArgs)
        {
            if (obj is TextBlock)
            {
                // A DataContext that is not a WelcomeItemVM makes this cast throw.
                WelcomeItemVM welcomeItemVM = (WelcomeItemVM)obj.DataContext;

                var accessTokenModel = accessTokenService.GetAccessTokenModel(welcomeItemVM.UserName);
                if (accessTokenModel != null)
                {
                    accessTokenService.DeleteAccessToken(accessTokenModel);
                }

                UserNameList.Remove((WelcomeItemVM)obj.DataContext);
            }
        }

    }
}
