using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Oracle.ManagedDataAccess.Client;
using LanteRix.Models;

namespace LanteRix.Services;

/// <summary>
/// Nahrá aplikačné balíky pkClsEntitySync a pkClsSyncRegistry do databázy,
/// keď ich aplikačné skripty ešte neobsahujú, a prekompiluje ich.
/// </summary>
public static class DatabaseScriptService
{
    /// <summary>Vydanie aplikačných skriptov, pri ktorom sa balíky nahrávajú, a dátum, od ktorého ich skripty už obsahujú (viď Decide).</summary>
    public static readonly Version ForScriptRelease = new(26, 9);
    public static readonly DateOnly PartOfScriptsFrom = new(2026, 10, 28);

    /// <summary>Skripty vložené ako zdroje inštalátora.</summary>
    public static readonly string[] ScriptNames =
    [
        "pkClsEntitySync.sql",
        "pkClsSyncRegistry.sql"
    ];

    // Windows-1250 vyžaduje CodePagesEncodingProvider; ak ho nemožno použiť, použije sa Latin1.
    private static readonly Encoding ScriptEncoding = ResolveScriptEncoding();

    // Prísny UTF-8 bez BOM, pri neplatných bajtoch vyhodí výnimku.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>ORA-24344 – objekt sa vytvoril s chybami kompilácie.</summary>
    private const int CompiledWithErrors = 24344;
    private const int MaxReportedErrors = 20;

    /// <summary>
    /// Vykoná pod používateľom DL všetky príkazy skriptov, potom prekompiluje
    /// dotknuté balíky (špecifikáciu aj telo) a vráti chyby kompilácie z user_errors.
    /// ORA-24344 počas vykonávania sa len oznámi; balík sa preloží znova na konci.
    /// </summary>
    public static async Task<RunResult> RunAsync(InstallSettings settings, Action<string> detail, CancellationToken ct)
    {
        var packages = new List<string>();
        int executed = 0;

        try
        {
            var connectionString = Helper.BuildConnectionString("DL", settings.DLPassword, settings.DataSource);
            await using var connection = new OracleConnection(connectionString);
            await connection.OpenAsync(ct);

            foreach (var script in ScriptNames)
            {
                var (sql, encodingName) = ReadScript(script);
                var statements = SqlScript.Split(sql);
                detail($"Skript {script}: {statements.Count} príkazov (kódovanie {encodingName}).");

                foreach (var statement in statements)
                {
                    ct.ThrowIfCancellationRequested();

                    await using var command = connection.CreateCommand();
                    command.CommandText = statement.Text;

                    try
                    {
                        await command.ExecuteNonQueryAsync(ct);
                    }
                    catch (OracleException exception) when (exception.Number == CompiledWithErrors)
                    {
                        // Obe časti balíka sa preložia znova po spustení všetkých skriptov.
                        detail($"{script}, riadok {statement.Line}: objekt sa zatiaľ nepreložil " +
                               "(ORA-24344) – prekladá sa znova po spustení všetkých skriptov.");
                    }
                    executed++;

                    if (statement.PackageName is { } package && !packages.Contains(package))
                        packages.Add(package);
                }
            }

            foreach (var package in packages)
            {
                await CompileAsync(connection, $"alter package {package} compile", detail, ct);
                await CompileAsync(connection, $"alter package {package} compile body", detail, ct);
            }

            var errors = await ReadErrorsAsync(connection, packages, ct);
            return errors.Count == 0
                ? new RunResult(true, null, executed)
                : new RunResult(false, string.Join(Environment.NewLine, errors), executed);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new RunResult(false, exception.Message, executed);
        }
    }

    /// <summary>
    /// Vykoná príkaz kompilácie; ORA-24344 sa ignoruje, ostatné chyby Oracle sa len oznámia.
    /// </summary>
    private static async Task CompileAsync(OracleConnection connection, string sql, Action<string> detail, CancellationToken ct)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        try
        {
            await command.ExecuteNonQueryAsync(ct);
        }
        catch (OracleException exception) when (exception.Number == CompiledWithErrors)
        {
            // Chyby kompilácie sa prečítajú z user_errors.
        }
        catch (OracleException exception)
        {
            // Samotná chyba sa dostane do zhrnutia z user_errors; tu sa len oznámi postup.
            detail($"'{sql}' neprešlo: " + exception.Message.Trim());
        }
    }

    /// <summary>
    /// Prečíta chyby kompilácie balíkov z user_errors (najviac MaxReportedErrors).
    /// </summary>
    private static async Task<List<string>> ReadErrorsAsync(OracleConnection connection, IReadOnlyList<string> packages, CancellationToken ct)
    {
        var errors = new List<string>();
        if (packages.Count == 0) return errors;

        var names = string.Join(", ", packages.Select((_, index) => $":name{index}"));
        await using var command = connection.CreateCommand();
        command.CommandText = "select name, type, line, position, text from user_errors " +
                              "where attribute = 'ERROR' and name in (" + names + ") order by name, type, sequence";
        command.BindByName = true;
        for (int index = 0; index < packages.Count; index++)
            command.Parameters.Add($"name{index}", packages[index]);

        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (errors.Count == MaxReportedErrors)
            {
                errors.Add("… ďalšie chyby sú v databáze (user_errors) pre " + string.Join(", ", packages) + ".");
                break;
            }
            errors.Add($"{reader["name"]} ({reader["type"]}) {reader["line"]}/{reader["position"]}: {reader["text"]}");
        }
        return errors;
    }

    /// <summary>Windows-1250 dodáva System.Text.Encoding.CodePages; ak ho nemožno použiť, vráti Latin1.</summary>
    private static Encoding ResolveScriptEncoding()
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1250);
        }
        catch (Exception)
        {
            return Encoding.Latin1;
        }
    }

    /// <summary>
    /// Skúsi dekódovať text ako prísny UTF-8; pri neplatných bajtoch ho dekóduje ako Windows-1250.
    /// </summary>
    private static (string text, string encodingName) Decode(byte[] bytes)
    {
        try
        {
            return (StripByteOrderMark(StrictUtf8.GetString(bytes)), StrictUtf8.WebName);
        }
        catch (DecoderFallbackException)
        {
            return (StripByteOrderMark(ScriptEncoding.GetString(bytes)), ScriptEncoding.WebName);
        }
    }

    /// <summary>
    /// Odstráni úvodný BOM.
    /// </summary>
    private static string StripByteOrderMark(string text)
        => text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;

    private static (string text, string encodingName) ReadScript(string name)
    {
        var resource = $"LanteRix.sql.{name}";
        using var stream = typeof(DatabaseScriptService).Assembly.GetManifestResourceStream(resource)
                           ?? throw new InvalidOperationException($"Skript '{name}' nie je súčasťou inštalátora (zdroj '{resource}').");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Decode(buffer.ToArray());
    }

    /// <summary>
    /// Rozhodne podľa vydania a dátumu aplikačných skriptov v databáze, či treba
    /// balíky nahrať: len pri vydaní ForScriptRelease so skriptami staršími ako
    /// PartOfScriptsFrom. Ak vydanie alebo dátum nie je známy, nenahrávajú sa.
    /// </summary>
    public static Decision Decide(Version? scriptRelease, DateTime? scriptsGenerated)
    {
        if (scriptRelease == null)
            return new Decision(false, "verziu aplikačných skriptov v databáze sa nepodarilo zistiť");

        var release = new Version(scriptRelease.Major, Math.Max(scriptRelease.Minor, 0));
        if (release < ForScriptRelease)
            return new Decision(false, $"databáza má aplikačné skripty {release}, balíky sú súčasťou až vydania {ForScriptRelease}");

        if (release > ForScriptRelease)
            return new Decision(false, $"databáza má aplikačné skripty {release}, tie už balíky obsahujú");

        if (scriptsGenerated == null)
            return new Decision(false,
                $"dátum aplikačných skriptov {release} sa nepodarilo zistiť, preto sa nedá rozhodnúť, " +
                $"či už balíky obsahujú (sú v nich od {PartOfScriptsFrom:d.M.yyyy})");

        var generated = DateOnly.FromDateTime(scriptsGenerated.Value);
        if (generated >= PartOfScriptsFrom)
            return new Decision(false, $"aplikačné skripty {release} z {generated:d.M.yyyy} už balíky obsahujú");

        return new Decision(true,
            $"aplikačné skripty {release} z {generated:d.M.yyyy} sú staršie ako {PartOfScriptsFrom:d.M.yyyy}, " +
            $"balíky v nich ešte nie sú");
    }

    public sealed record Decision(bool Run, string Reason);

    public sealed record RunResult(bool Success, string? Error, int StatementCount);
}
