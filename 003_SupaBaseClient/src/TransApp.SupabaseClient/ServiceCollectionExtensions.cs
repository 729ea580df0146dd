/*
 * Registers one Supabase client as a DI singleton and the data services as transients that all
 * receive it, so they share one auth session and realtime connection. The client is built and
 * initialized on first resolution, not when AddSupabase runs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Supabase;
using TransApp.SupabaseClient.Service;
using TransApp.SupabaseClient.Service.impl;

namespace TransApp.SupabaseClient
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Read inside the factory, so changes made before the client is first resolved still take
        /// effect.
        /// </summary>
        public static string url = "https://backend-project.example";
        public static string key = "YOUR_SUPABASE_PUBLISHABLE_KEY";
        
        public static IServiceCollection AddSupabase(this IServiceCollection services)
        {
            // Fills in global Newtonsoft defaults only when none are set, so settings installed
            // earlier win.
            if (JsonConvert.DefaultSettings == null)
            {
                JsonConvert.DefaultSettings = (() =>
                {
                    var settings = new JsonSerializerSettings();
                    settings.ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor;
                    return settings;
                });
            }

            // The result is discarded; the line only performs a reflection lookup on the list
            // type's constructors.
            _ = typeof(List<Models.QuickReplyModel>).GetConstructors();

            services.AddSingleton<Client>((ctx) =>
            {
                var options = new SupabaseOptions
                {
                    AutoConnectRealtime = true,
                    AutoRefreshToken = true
                };
                options.Headers.Add("Accept-Language", "zh");

                var supabase = new Client(url, key, options);

                // Blocks the factory until initialization finishes, so every resolver gets a ready
                // client; running on the thread pool keeps the wait off any caller's
                // synchronization context.
                Task.Run(() => supabase.InitializeAsync()).GetAwaiter().GetResult();

                return supabase;
            });

            // Each resolution builds a new service object, but all wrap the same singleton client.
            services.AddTransient<IAuthService, AuthService>();
            services.AddTransient<ICusTomerService, CusTomerService>();
            services.AddTransient<IQuickReplyService, QuickReplyService>();
            services.AddTransient<IUserProfilesService, UserProfilesService>();
            services.AddTransient<IPayMentsService, PayMentsService>();
            services.AddTransient<IProductPricesService, ProductPricesService>();
            services.AddTransient<ISubscriptionPlansService, SubscriptionPlansService>();
            services.AddTransient<IChatHistoryService, ChatHistoryService>();
            services.AddTransient<IAppVersionService, AppVersionService>();
            services.AddTransient<IPromotionNoticeService, PromotionNoticeService>();
            return services;
        }
    }
}
