namespace LanteRix.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using LanteRix.Models;

/// <summary>
/// Creates and inspects the Oracle user the API connects as.
///
/// The question here is whether the installing user is permitted to create the API user and
/// grant it its roles. Everything here is command selection and validation; the database I/O is
/// delegated to <see cref="Helper"/>.
/// </summary>
public static class ApiUserService
{
    /// <summary>The connection user the API presents itself as.</summary>
    public const string ApiUserName = "LorrilioAPI";

    /// <summary>
    /// Longest Oracle user name a 12c database accepts without extended identifiers.
    /// </summary>
    public const int MaximumUserNameLength = 30;

    /// <summary>
    /// Shortest password accepted for the API user.
    /// </summary>
    public const int MinimumPasswordLength = 8;

    /// <summary>Result of probing the database for the API user.</summary>
    public sealed record ApiUserState(
        bool Determined,
        bool Exists,
        bool CanConnect,
        string? Error);

    /// <summary>Result of trying to create the user.</summary>
    public sealed record CreateResult(bool Success, string? Error, string ExecutedSql);

    /// <summary>
    /// The database roles granted to the API user, in the order they are granted. Fixed by the
    /// product; none of them is user input, and <see cref="GrantStatement"/> joins them into one
    /// statement.
    ///
    /// A user cannot receive a role unless the installing account holds it with ADMIN OPTION, so
    /// this list is also what <see cref="CheckRolesGrantableAsync"/> is checked against before
    /// anything is attempted.
    /// </summary>
    public static readonly string[] Roles =
    {
        "connect", "api_token_val", "dla", "sof", "dan", "vyr", "pok", "uct", "ban", "cls",
    };

    /// <summary>
    /// Whether the installing account holds each role in <see cref="Roles"/> WITH ADMIN OPTION,
    /// and whether it can create a user at all.
    /// </summary>
    public sealed record RoleGrantState(
        bool Determined,
        IReadOnlyList<string> NotGrantable,
        bool CanCreateUser,
        string? Error)
    {
        /// <summary>True only when every role is grantable, which is the state worth proceeding on.</summary>
        public bool AllGrantable => Determined && NotGrantable.Count == 0;
    }

    /// <summary>
    /// Whether <paramref name="settings"/>.ApiUsername is present and how, given the credentials
    /// in <paramref name="settings"/>. Nothing is changed.
    ///
    /// A connection is only attempted when the user is present and a password is known.
    /// </summary>
    public static async Task<ApiUserState> CheckAsync(InstallSettings settings, CancellationToken ct)
    {
        (long? count, string? error) = await Helper.GetCountAsync(
            settings,
            "SELECT COUNT(*) FROM ALL_USERS WHERE USERNAME = UPPER(:username)",
            ("username", settings.ApiUsername),
            ct);

        // A null count means the query itself failed. Determined is false so that Exists=false is
        // not read as "the user is absent".
        if (count is null)
            return new ApiUserState(Determined: false, Exists: false, CanConnect: false, Error: error);

        // The comparison upper-cases the given name because Oracle stores unquoted user names
        // upper-cased. "LorrilioAPI" therefore matches LORRILIOAPI.
        if (count < 1)
            return new ApiUserState(Determined: true, Exists: false, CanConnect: false, Error: null);

        // Without a password there is nothing to log in with.
        if (string.IsNullOrEmpty(settings.ApiPassword))
            return new ApiUserState(Determined: true, Exists: true, CanConnect: false, Error: null);

        // A login as the API user itself is what separates "exists" from "can connect". A wrong
        // password or a refused login ends in the catch with Exists still true.
        try
        {
            string connectionString = Helper.BuildConnectionString(
                settings.ApiUsername, settings.ApiPassword, settings.DataSource);

            await using OracleConnection connection = new(connectionString);
            await connection.OpenAsync(ct);
            await connection.CloseAsync();
            return new ApiUserState(Determined: true, Exists: true, CanConnect: true, Error: null);
        }
        catch (Exception ex)
        {
            return new ApiUserState(Determined: true, Exists: true, CanConnect: false, Error: ex.Message);
        }
    }

    /// <summary>
    /// Creates the user and gives it the database roles the service needs.
    ///
    /// Two statements, not one: the CREATE USER and the GRANT are run separately.
    ///
    /// The reported SQL carries a placeholder instead of the password.
    /// </summary>
    public static async Task<CreateResult> CreateWithRolesAsync(
        InstallSettings settings,
        string password,
        CancellationToken ct)
    {
        // The name is read from settings, not from ApiUserName, so it goes through the same
        // validation whatever the operator entered.
        string userName = settings.ApiUsername;

        // Validation runs before any statement text is built, so a refused name or password
        // reports an empty ExecutedSql.
        string? nameError = ValidateUserName(userName);
        if (nameError is not null)
            return new CreateResult(false, nameError, string.Empty);

        string? passwordError = ValidatePassword(password);
        if (passwordError is not null)
            return new CreateResult(false, passwordError, string.Empty);

        // The user name and the password are validated immediately above, so interpolating them
        // is safe. Bind variables cannot be used for identifiers in Oracle DDL.
        string createUser = $"create user {userName} identified by \"{password}\"";

        // ExecutedSql is captured BEFORE the attempt so it is available for the failure report
        // too. The password is redacted rather than reported.
        string reportedSql =
            $"create user {userName} identified by \"<heslo>\";{System.Environment.NewLine}" +
            $"{GrantStatement(userName)};";

        (bool ok, string? error) = await Helper.ExecuteDdlAsync(settings, createUser, ct);
        // If CREATE USER fails, the grant is never attempted, but the report still lists both
        // statements because it was built before the call.
        if (!ok)
            return new CreateResult(false, error!, reportedSql);

        // A failed grant leaves the created user in place, and nothing here drops it;
        // GrantRolesAsync alone is the way to finish it.
        CreateResult grant = await GrantRolesAsync(settings, ct);
        return grant.Success
            ? new CreateResult(true, null, reportedSql)
            : new CreateResult(false, grant.Error, reportedSql);
    }

    /// <summary>
    /// Grants <see cref="Roles"/> to the existing user.
    ///
    /// <para>This is safe to call again, which makes it the retry path when the grant failed
    /// after the user had been created.</para>
    /// </summary>
    public static async Task<CreateResult> GrantRolesAsync(InstallSettings settings, CancellationToken ct)
    {
        string userName = settings.ApiUsername;

        string? nameError = ValidateUserName(userName);
        if (nameError is not null)
            return new CreateResult(false, nameError, string.Empty);

        // As in CreateWithRolesAsync, the user name is validated immediately above so interpolating
        // it is safe, and the statement is captured here because ExecuteDdlAsync reports only
        // Success/Error on both paths.
        string grantRoles = GrantStatement(userName);

        (bool ok, string? error) = await Helper.ExecuteDdlAsync(settings, grantRoles, ct);
        // The semicolon is added only to the reported text. The statement sent through
        // ExecuteDdlAsync has none, because Oracle refuses a plain SQL statement that ends in one.
        return new CreateResult(ok, error, grantRoles + ";");
    }

    /// <summary>
    /// <c>grant role1, role2, ... to NAME</c>, without a trailing semicolon.
    /// </summary>
    private static string GrantStatement(string userName) =>
        "grant " + string.Join(", ", Roles) + " to " + userName;

    /// <summary>
    /// Whether the installing account holds each role in <see cref="Roles"/> WITH ADMIN OPTION and
    /// whether it can create a user, so the installer can report a missing privilege before
    /// anything is run.
    ///
    /// <para>USER_ROLE_PRIVS lists roles granted DIRECTLY to the current user, which is the only
    /// source of an ADMIN_OPTION of YES.</para>
    ///
    /// Determined encodes whether the question was answered. On failure both the reported list
    /// and CanCreateUser are empty/false and must not be read as "nothing missing" or "cannot
    /// create the user".
    /// </summary>
    public static async Task<RoleGrantState> CheckRolesGrantableAsync(InstallSettings settings, CancellationToken ct)
    {
        // SESSION_PRIVS reports the privilege however it arrived in this session.
        (List<string>? session, string? sessionError) = await Helper.GetStringsAsync(
            settings,
            "SELECT PRIVILEGE FROM SESSION_PRIVS WHERE PRIVILEGE IN ('GRANT ANY ROLE', 'CREATE USER')",
            ct);

        // The first query failed, so nothing is known; CanCreateUser false must not be read as a
        // missing privilege.
        if (session is null)
            return new RoleGrantState(false, Array.Empty<string>(), false, sessionError);

        // Privilege names are matched without regard to case, like the role names below.
        bool canCreateUser = session.Contains("CREATE USER", StringComparer.OrdinalIgnoreCase);

        // GRANT ANY ROLE grants any role at all, which USER_ROLE_PRIVS cannot show because the
        // role was never granted to the user this session is logged in as.
        if (session.Contains("GRANT ANY ROLE", StringComparer.OrdinalIgnoreCase))
            return new RoleGrantState(true, Array.Empty<string>(), canCreateUser, null);

        (List<string>? roles, string? error) = await Helper.GetStringsAsync(
            settings,
            "SELECT GRANTED_ROLE FROM USER_ROLE_PRIVS WHERE ADMIN_OPTION = 'YES'",
            ct);

        // When this second query fails, canCreateUser from the first one is dropped too, and the
        // whole state is reported as undetermined.
        if (roles is null)
            return new RoleGrantState(false, Array.Empty<string>(), false, error);

        // Roles is lower-case while Oracle returns role names upper-cased, so "connect" must match
        // "CONNECT".
        HashSet<string> grantable = roles.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Missing roles keep the order of Roles. An empty list is only meaningful together with
        // Determined=true.
        List<string> missing = Roles.Where(r => !grantable.Contains(r)).ToList();

        return new RoleGrantState(true, missing, canCreateUser, null);
    }

    /// <summary>
    /// Oracle criteria: starts with a letter and contains only the letters, digits
    /// and _ $ #. Letters with diacritical marks are refused. Oracle stores the name
    /// upper-cased; it is not rewritten here.
    /// </summary>
    public static string? ValidateUserName(string? userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return LocalizationText(
                "Error_ApiDbUserNameRequired",
                "Zadajte meno databázového užívateľa pre API.");

        if (userName.Length > MaximumUserNameLength)
            return LocalizationText(
                "Error_ApiDbUserNameTooLong",
                $"Meno databázového užívateľa smie mať najviac {MaximumUserNameLength} znakov.");

        // Only ASCII letters are accepted, and the first character is tested twice. For example,
        // "9api" and "api user" are refused, while "api_user$1" passes.
        if (!IsAsciiLetter(userName[0]) || !userName.All(IsIdentifierCharacter))
            return LocalizationText(
                "Error_ApiDbUserNameInvalid",
                "Meno databázového užívateľa musí začínať písmenom a smie obsahovať len písmená bez diakritiky, číslice a znaky _ $ #.");

        return null;
    }

    private static bool IsAsciiLetter(char c) => char.IsAsciiLetter(c);

    private static bool IsIdentifierCharacter(char c)
    {
        return char.IsAsciiLetterOrDigit(c) || c == '#' || c == '$' || c == '_';
    }

    /// <summary>
    /// At least eight characters, carrying a lower-case letter, an upper-case letter, a digit and
    /// a special character. Additionally a password cannot contain a double quote because it is
    /// embedded in the CREATE USER statement this installer builds, and control characters are
    /// refused.
    /// </summary>
    public static string? ValidatePassword(string? password)
    {
        // Checks run in this order, and only the first failing rule's message is returned.
        if (string.IsNullOrWhiteSpace(password))
            return LocalizationText(
                "Error_ApiUserPasswordRequired",
                "Zadajte heslo pre API užívateľa.");

        if (password.Length < MinimumPasswordLength)
            return LocalizationText(
                "Error_PasswordMinLength",
                $"Heslo musí mať minimálne {MinimumPasswordLength} znakov.");

        // char.IsUpper and char.IsLower are Unicode-aware, so an accented letter satisfies the
        // case rules even though user names refuse one.
        if (!password.Any(char.IsUpper))
            return LocalizationText(
                "Error_PasswordUppercase",
                "Heslo musí obsahovať aspoň jedno veľké písmeno.");

        if (!password.Any(char.IsLower))
            return LocalizationText(
                "Error_PasswordLowercase",
                "Heslo musí obsahovať aspoň jedno malé písmeno.");

        if (!password.Any(char.IsDigit))
            return LocalizationText(
                "Error_PasswordDigit",
                "Heslo musí obsahovať aspoň jednu číslicu.");

        // Any character that is neither a letter nor a digit counts as special, including a space.
        // "Abcdefg1" fails here, while "Abcdef1!" passes.
        if (password.All(char.IsLetterOrDigit))
            return LocalizationText(
                "Error_PasswordSpecial",
                "Heslo musí obsahovať aspoň jeden špeciálny znak.");

        // The password sits inside a double-quoted identifier in CREATE USER, so a quote would end
        // it early.
        if (password.Contains('"'))
            return LocalizationText(
                "Error_ApiUserPasswordQuote",
                "Heslo nesmie obsahovať znak dvojitej úvodzovky (\").");

        if (password.Any(char.IsControl))
            return LocalizationText(
                "Error_ApiUserPasswordControl",
                "Heslo nesmie obsahovať riadiace znaky.");

        return null;
    }

    private static string LocalizationText(string key, string fallback)
    {
        string value = Resources.LocalizationManager.Instance[key];
        // A lookup that returns the key itself is treated as a missing translation, and the Slovak
        // fallback is used.
        return value == key ? fallback : value;
    }
}
