/*
 * Process-wide lazy singleton around a dependency injection ServiceCollection. Callers register
 * services through Builder or the Register methods, call RegisterServices to build the provider,
 * and only then use Resolve. Registrations made after the build are not seen until
 * RegisterServices runs again.
 */
using Microsoft.Extensions.DependencyInjection;
using System;



namespace TransApp.Core.Utils
{
    // IOC（控制反转）
    public sealed class IocUtil
    {
      
        /// <summary>
        /// Lazy with its default mode constructs the single instance once, even under concurrent
        /// first access.
        /// </summary>
        private static readonly Lazy<IocUtil>
         _instance = new Lazy<IocUtil>(() => new IocUtil());
        /// <summary>
        /// Static, but assigned in the private instance constructor, which Lazy runs only once.
        /// </summary>
        private static ServiceCollection _builder;
        private ServiceProvider provider;
        IocUtil()
        {
            _builder = new ServiceCollection();
        }

        public ServiceCollection Builder
        {
            get
            {
                return _builder;
            }
        }



        public void RegisterServices()
        {
            // Each call builds a new provider and replaces the old one. Singletons created by an
            // earlier provider are not carried over.
            provider = _builder.BuildServiceProvider();
        }

        //获取实例
        public static IocUtil Instance
        {
            get
            {
                return _instance.Value;
            }

        }

        /// <summary>
        /// 依赖注入单例对象
        /// </summary>
        public void RegisterTypeSingleInstance<TService>() where TService : class
        {
            _builder.AddSingleton<TService>();
        }

        /// <summary>
        /// 依赖注入非单例对象
        /// </summary>
        public void RegisterType<TService>() where TService : class
        {
            // Transient registration gives a new object on every Resolve.
            _builder.AddTransient<TService>();
        }

        public void RegisterType(Type service)
        {
            _builder.AddTransient(service);
        }

        /// <summary>
        /// (重载)接口类/实现类
        /// </summary>
        public void RegisterType<TService, TImplementation>() where TService : class
                                                              where TImplementation : class, TService
        {
            _builder.AddTransient<TService, TImplementation>();
        }

        /// <summary>
        /// 获取实例
        /// </summary>
        public T Resolve<T>()
        {
            // Resolve throws until RegisterServices has built the provider.
            if (provider == null)
                throw new InvalidOperationException("IOC container not initialized. Call RegisterServices() first.");

            // GetService returns null for a type that was never registered, rather than throwing.
            return provider.GetService<T>();
        }
    }
}
