/*
 * Checks that WriteToDB stores an exception row tied to the signed-in user. The test uses the
 * shared Supabase client, so it runs in the "Supabase" collection.
 */
using Supabase.Gotrue.Constants;
using Supabase.Postgrest.Constants;
using TransApp.SupabaseClient.Models;
using TransApp.SupabaseClient.Service;
using Xunit;

namespace TransApp.Tests.SupabaseTests;

[Collection("Supabase")]
public class AuthServiceTests
{
    private readonly IAuthService auth;

    public AuthServiceTests()
    {
        TestHost.Ensure();
        auth = Sb.Get<IAuthService>();
    }

    [Fact]
    public async Task WriteToDB_LogsExceptionWithUser()
    {
        var session = await Sb.NewUserAsync();
        var message = "boom " + Guid.NewGuid();
        // The Guid makes the message unique, so Single finds only this test's row.
        auth.WriteToDB(new InvalidOperationException(message));
        var row = await Sb.Client.From<UserExceptionModel>()
            .Filter("message", Operator.Equals, message).Single();
        Assert.Equal(session.User.Id, row.user_id);
        Assert.Equal(session.User.Email, row.user_name);
        Assert.Equal("Web", row.app_version);
        // A created_at within the last minute shows the row was written by this call.
        Assert.True(row.created_at > DateTime.UtcNow.AddMinutes(-1));
    }
}
