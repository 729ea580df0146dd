/*
 * Registers one LiteDatabase singleton, opened lazily on first resolve from the path kept in a
 * static field; the path saved last before that first resolve is used.
 */
using LiteDB;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using TransApp.Core.Utils;


namespace TransApp.Core.NoSQL;
public static class LiteDbModule
{

    static string _databasePath;
    public static IServiceCollection AddLiteDb(this IServiceCollection services,string databasePath)
    {
        _databasePath=databasePath;
        services.AddSingleton(provider =>
        {
            return new LiteDatabase("Filename=" + _databasePath + ";");
        });
        return services;
    }

}
