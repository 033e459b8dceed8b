using LanteRix.Models;
using LanteRix.Resources;
using LanteRix.Services;
using Oracle.ManagedDataAccess.Client;

namespace LanteRix.Tests;

/// <summary>Step 2: the API user's name and password as RunInstall checks them, the database paths through an
/// unreachable data source, and the summary mail as it goes from the field into the configuration.</summary>
public class ApiUserTests
{
    /// <summary>
    /// Turns a resource key into its current text, and null into null, which the validators return
    /// for an accepted value.
    /// </summary>
    private static string? Text(string? key) => key is null ? null : LocalizationManager.Instance[key];

    /// <summary>
    /// Rows: 30 characters pass and 31 fail as too long; a leading digit, a hyphen or a non-ASCII
    /// letter is invalid, while _, $ and # pass.
    /// </summary>
    [Theory]
    [InlineData("", "Error_ApiDbUserNameRequired")]
    [InlineData("A23456789012345678901234567890", null)]
    [InlineData("A234567890123456789012345678901", "Error_ApiDbUserNameTooLong")]
    [InlineData("Lorrilio_API$#1", null)]
    [InlineData("1API", "Error_ApiDbUserNameInvalid")]
    [InlineData("API-USER", "Error_ApiDbUserNameInvalid")]
    [InlineData("Užívateľ", "Error_ApiDbUserNameInvalid")]
    public void UserNameFollowsOracleRules(string name, string? key)
        => Assert.Equal(Text(key), ApiUserService.ValidateUserName(name));

    /// <summary>
    /// Each failing row breaks exactly one rule: seven characters is too short, and each other row
    /// lacks one character class or holds a double quote or a control character.
    /// </summary>
    [Theory]
    [InlineData("Tajne#Heslo9", null)]
    [InlineData("   ", "Error_ApiUserPasswordRequired")]
    [InlineData("Ab1#xyz", "Error_PasswordMinLength")]
    [InlineData("abcdef1#", "Error_PasswordUppercase")]
    [InlineData("ABCDEF1#", "Error_PasswordLowercase")]
    [InlineData("Abcdefg#", "Error_PasswordDigit")]
    [InlineData("Abcdefg1", "Error_PasswordSpecial")]
    [InlineData("Abcdef1\"", "Error_ApiUserPasswordQuote")]
    [InlineData("Abcdef1#\n", "Error_ApiUserPasswordControl")]
    public void PasswordRules(string password, string? key)
        => Assert.Equal(Text(key), ApiUserService.ValidatePassword(password));

    /// <summary>
    /// Validation fails before any SQL is built, so ExecutedSql stays empty rather than holding the
    /// injected text.
    /// </summary>
    [Theory]
    [InlineData("API; drop user DL", "Tajne#Heslo9", "Error_ApiDbUserNameInvalid")]
    [InlineData("LorrilioAPI", "Tajne#\" or 1", "Error_ApiUserPasswordQuote")]
    public async Task NoStatementIsBuiltFromAnInvalidNameOrPassword(string name, string password, string key)
    {
        var settings = new InstallSettings { ApiUsername = name, DataSource = "127.0.0.1:1/XE" };

        var created = await ApiUserService.CreateWithRolesAsync(settings, password, CancellationToken.None);

        Assert.Equal((false, Text(key), ""), (created.Success, created.Error, created.ExecutedSql));
    }

    [Fact]
    public async Task UnreachableDatabaseIsAnErrorAndNeverAnAnswer()
    {
        var settings = new InstallSettings { DataSource = "127.0.0.1:1/XE", DLPassword = "dl", ApiPassword = "Tajne#Heslo9" };
        var check = await ApiUserService.CheckAsync(settings, CancellationToken.None);
        var roles = await ApiUserService.CheckRolesGrantableAsync(settings, CancellationToken.None);
        var create = await ApiUserService.CreateWithRolesAsync(settings, settings.ApiPassword, CancellationToken.None);
        var grant = await ApiUserService.GrantRolesAsync(settings, CancellationToken.None);

        // Determined false marks that the database could not be asked, so a false AllGrantable or
        // a missing user is never read as an answer.
        Assert.False(check.Determined);
        Assert.NotNull(check.Error);
        Assert.False(roles.Determined);
        Assert.False(roles.AllGrantable);
        Assert.NotNull(roles.Error);
        Assert.False(create.Success);
        Assert.NotNull(create.Error);
        // The SQL for a manual run names the roles and never the password.
        var grantSql = "grant " + string.Join(", ", ApiUserService.Roles) + " to LorrilioAPI;";
        // No ApiUsername is set and the statement names LorrilioAPI; the password shows only as a
        // placeholder.
        Assert.Equal("create user LorrilioAPI identified by \"<heslo>\";" + Environment.NewLine + grantSql, create.ExecutedSql);
        Assert.False(grant.Success);
        Assert.Equal(grantSql, grant.ExecutedSql);
    }

    [Fact]
    public void PasswordWithSeparatorsReachesTheDatabaseWhole()
    {
        // The password holds a semicolon, an equals sign, a double and a single quote and a space,
        // and must come back from the builder unchanged.
        var connection = new OracleConnectionStringBuilder(Helper.BuildConnectionString("DL", "a;b=\"c' d", "db:1521/XE"));

        Assert.Equal(("DL", "a;b=\"c' d", "db:1521/XE"), (connection.UserID, connection.Password, connection.DataSource));
    }

    /// <summary>RunInstall splits the field (none is Error_SummaryMailRequired), stores it joined, and the
    /// configuration gets one recipient an address.</summary>
    [Theory]
    [InlineData("a@x.sk b@x.sk,\nA@X.sk;; Ján Novák <jan@x.sk>", "a@x.sk|b@x.sk|Ján Novák <jan@x.sk>")]
    [InlineData(" ;\n, ", "")]
    public void SummaryMailGoesIntoTheConfigurationOneAddressARecipient(string typed, string expected)
    {
        var recipients = MailRecipients.Split(typed);
        Assert.Equal(expected, string.Join("|", recipients));
        if (recipients.Count == 0)
            return;

        // Join stores the list as one field; ToJson must give back each recipient as its own Email
        // entry, in the same order.
        var written = MailRecipients.ToJson(MailRecipients.Join(recipients));

        Assert.Equal(recipients, written.Select(entry => (string)entry!["Email"]!));
    }
}
