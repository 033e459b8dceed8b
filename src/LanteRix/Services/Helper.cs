/*
 * Static helpers for installer-side access to an Oracle database: each call builds a connection
 * string for user "DL" from the InstallSettings password and data source, opens its own connection
 * and disposes it before returning. Reads of single values, counts and string lists report failure
 * through a default value, a null result or an error text instead of throwing. Writes of version
 * rows, install status, API domains and setup values go through ExecuteSqlAtAsync, which binds
 * parameters by name and commits one transaction per call. Multi-step writers stop at the first
 * failed call, and calls already committed stay in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Oracle.ManagedDataAccess.Client;
using LanteRix.Models;

namespace LanteRix.Services;

public static class Helper
{
   /// <summary>
   /// Setup code under which WriteSetupsAsync stores the value of BuildBaseUrl, and which
   /// GetSetupValueAsync can read back.
   /// </summary>
   public const string ApiBaseUrlSetupCode = "LORRILIO_API_BASE_URL";

   public static string BuildBaseUrl(InstallSettings settings)
   {
      return $"{(settings.Https ? "https" : "http")}://{Environment.MachineName}:{settings.Port}";
   }

   public static async Task<string> GetSetupValueAsync(InstallSettings settings, string setupCode, string defaultValue, CancellationToken cancellationToken)
   {
      // The left join keeps codes that have no row in dl_z_setup, and Nvl then falls back to
      // cs.hodnota; a code with no dl_cis_setup row yields no rows, so the caller's default is
      // returned.
      string sql = "select Nvl(zs.hodnota, cs.hodnota) hodnota from dl.dl_cis_setup cs left join dl.dl_z_setup zs on zs.cis_setup_id = cs.cis_setup_id where cs.kod = :Code";
      return await GetFirstValueAsync(settings, sql, defaultValue, cancellationToken, OpS("Code", setupCode));
   }

   public static async Task<string> GetFirstValueAsync(InstallSettings settings, string sql, string defaultValue, CancellationToken cancellationToken)
   {
      // Public entry point for SQL without bind variables; it forwards an empty parameter array to
      // the private overload.
      return await GetFirstValueAsync(settings, sql, defaultValue, cancellationToken, Array.Empty<object>());
   }

   /// <summary>
   /// Any exception, whether from the connection, the SQL or cancellation, is swallowed and turns
   /// into defaultValue, so callers cannot tell a failure from a missing or NULL value.
   /// </summary>
   private static async Task<string> GetFirstValueAsync(InstallSettings settings, string sql, string defaultValue, CancellationToken cancellationToken, params object[] parameters)
   {
      try
      {
         string connectionString = BuildConnectionString("DL", settings.DLPassword, settings.DataSource);
         await using OracleConnection conn = new OracleConnection(connectionString);
         await conn.OpenAsync(cancellationToken);
         await using OracleCommand cmd = conn.CreateCommand();
         cmd.CommandText = sql;
         cmd.Parameters.AddRange(parameters);
         await using OracleDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
         // The loop returns on the first row the reader yields; no ordering is applied, so the SQL
         // decides which row that is.
         while (await reader.ReadAsync(cancellationToken))
         {
            return reader.IsDBNull(0) ? defaultValue : reader[0].ToString();
         }
         return defaultValue;
      }
      catch (Exception)
      {
         return defaultValue;
      }
   }

   /// <summary>
   /// Upserts the version row keyed by the Id value; only a newly inserted version also gets a
   /// start record in dl_version_install with status 'P'.
   /// </summary>
   public static async Task<(bool Success, string? Error)> WriteVersionInfo(InstallSettings settings, AltevoHubVersion altevoHubVersion, CancellationToken cancellationToken)
   {
      const string sql = @"declare
   versionId dl.dl_version.v_id%type;
begin
   update dl.dl_version v
      set v_system      = :System
         ,v_module      = :Module
         ,v_number      = :Number
         ,v_release_ts  = :ReleaseDate
         ,v_description = :Description
    where v_asolhub_id = :AltevoHubId;
   if sql%notfound then
      insert into dl.dl_version
         (v_id
         ,v_asolhub_id
         ,v_system
         ,v_module
         ,v_number
         ,v_release_ts
         ,v_description)
      values
         (dl_seq_version.nextval
         ,:AltevoHubId
         ,:System
         ,:Module
         ,:Number
         ,:ReleaseDate
         ,:Description)
      returning v_id into versionId;
      insert into dl.dl_version_install
         (vi_id
         ,v_id
         ,vi_start_ts
         ,vi_status)
      values
         (dl.dl_seq_version_install.nextval
         ,versionId
         ,sysdate
         ,'P');
   end if;
end;";

      // A null Id or ReleaseDate is bound as a NULL value through the OpI and OpD fallbacks rather
      // than as a typed value.
      return await ExecuteSqlAtAsync(settings, sql, cancellationToken,
         OpI("AltevoHubId", altevoHubVersion.Id),
         OpS("System", altevoHubVersion.System),
         OpS("Module", altevoHubVersion.Module),
         OpS("Number", altevoHubVersion.VersionNumber),
         OpD("ReleaseDate", altevoHubVersion.ReleaseDate),
         OpS("Description", altevoHubVersion.Description)
      );
   }

   public static async Task<(bool Success, string? Error)> WriteVersionDownloadTimestamp(InstallSettings settings, AltevoHubVersion altevoHubVersion, CancellationToken cancellationToken)
   {
      // Only existing rows are touched; if no row matches the Id, the update affects nothing and
      // the call still reports success.
      const string sql = "update dl.dl_version v set v_download_ts = sysdate where v_asolhub_id = :AltevoHubId";
      return await ExecuteSqlAtAsync(settings, sql, cancellationToken, OpI("AltevoHubId", altevoHubVersion.Id));
   }

   /// <summary>
   /// Closes the newest install record of the matching version by setting its stop time and the
   /// given status, or inserts a record carrying that status when none exists yet.
   /// </summary>
   public static async Task<(bool Success, string? Error)> WriteVersionInstallStatus(InstallSettings settings, AltevoHubVersion altevoHubVersion, char status, CancellationToken cancellationToken)
   {
      const string sql = @"declare
   updated boolean := false;
begin
   for ver in (select v.v_id from dl.dl_version v where v.v_asolhub_id = :AltevoHubId)
   loop
      for verinst in (select vi.rowid from dl.dl_version_install vi where vi.v_id = ver.v_id order by vi.vi_id desc)
      loop
         update dl.dl_version_install vi
            set vi_stop_ts = sysdate
               ,vi_status  = :Status
          where vi.rowid = verinst.rowid;
         updated := true;
         exit;
      end loop;
      if not updated then
         insert into dl.dl_version_install
            (vi_id
            ,v_id
            ,vi_start_ts
            ,vi_status)
         values
            (dl.dl_seq_version_install.nextval
            ,ver.v_id
            ,sysdate
            ,:Status);
      end if;
   end loop;
end;";

      return await ExecuteSqlAtAsync(settings, sql, cancellationToken,
         OpI("AltevoHubId", altevoHubVersion.Id),
         OpC("Status", status)
      );
   }

   /// <summary>
   /// Each domain is inserted in its own call and transaction; the not exists guard makes reruns
   /// add nothing for codes already present.
   /// </summary>
   public static async Task<(bool Success, string? Error)> WriteApiDomains(InstallSettings settings, CancellationToken cancellationToken)
   {
      (string Code, string Name)[] domains =
      [
         ("qclient", "Lorrilio cl."),
         ("clientupd", "Client up."),
         ("dbupdate", "DB update"),
      ];

      string sql = @"declare
                 lnId dl.sc_api_domain.sc_api_domain_id%type;
              begin
                 lnId := dl.fdlId('dl.sc_api_domain', 'sc_api_domain_id');
                 insert into dl.sc_api_domain
                    (sc_api_domain_id
                    ,sc_api_domain_code
                    ,sc_api_domain_name)
                    select lnId
                          ,:Code
                          ,:Name
                      from dual
                     where not exists (select 1 from dl.sc_api_domain d where d.sc_api_domain_code = :Code);
              end;";

      foreach ((string code, string name) in domains)
      {
         (bool Success, string? Error) domainResult = await ExecuteSqlAtAsync(settings, sql, cancellationToken,
            OpS("Code", code),
            OpS("Name", name)
         );
         // Returning here skips the remaining domains, while the ones already processed stay
         // committed.
         if (!domainResult.Success)
         {
            return domainResult;
         }
      }

      return (true, null);
   }

   /// <summary>
   /// Stores the base URL from BuildBaseUrl and the fixed request timeout value "100" under their
   /// setup codes, one call per entry, in array order.
   /// </summary>
   public static async Task<(bool Success, string? Error)> WriteSetupsAsync(InstallSettings settings, CancellationToken cancellationToken)
   {
      (string, string)[] values =
      [
         (ApiBaseUrlSetupCode, BuildBaseUrl(settings)),
         ("LORRILIO_API_REQUEST_TIMEOUT", "100"),
      ];

      // Only the first dl_cis_setup row for the code is handled because of the exit; a code with
      // no such row writes nothing and the call still succeeds.
      const string sql = @"begin
               for lk in (select cs.cis_setup_id from dl.dl_cis_setup cs where cs.kod = :Code)
               loop
                  execute immediate 'alter trigger dl.tg_dl_z_setup disable';
                  begin
                     update dl.dl_z_setup zs set hodnota = :Value where zs.cis_setup_id = lk.cis_setup_id;
                     if sql%notfound then
                        insert into dl.dl_z_setup
                           (z_setup_id
                           ,mandant_id
                           ,cis_setup_id
                           ,platnost_od
                           ,platnost_do
                           ,hodnota)
                        values
                           (dl.dl_seq_z_setup.nextval
                           ,0
                           ,lk.cis_setup_id
                           ,to_date('01.01.1990 00:00:00', 'dd.mm.yyyy hh24:mi:ss')
                           ,to_date('31.12.2999 23:59:59', 'dd.mm.yyyy hh24:mi:ss')
                           ,:Value);
                     end if;
                  exception
                     when others then
                        rollback;
                        execute immediate 'alter trigger dl.tg_dl_z_setup enable';
                        raise;
                  end;
                  execute immediate 'alter trigger dl.tg_dl_z_setup enable';
                  commit;
                  exit;
               end loop;
            end;";

      foreach ((string code, string value) in values)
      {
         (bool Success, string? Error) result = await ExecuteSqlAtAsync(settings, sql, cancellationToken,
            OpS("Code", code),
            OpS("Value", value)
         );
         if (!result.Success)
         {
            return result;
         }
      }

      return (true, null);
   }

   /// <summary>
   /// Runs the SQL text as-is, with no parameters and no explicit transaction; Oracle commits DDL
   /// implicitly.
   /// </summary>
   public static async Task<(bool Success, string? Error)> ExecuteDdlAsync(InstallSettings settings, string sql, CancellationToken cancellationToken)
   {
      try
      {
         string connectionString = BuildConnectionString("DL", settings.DLPassword, settings.DataSource);

         await using OracleConnection conn = new OracleConnection(connectionString);
         await conn.OpenAsync(cancellationToken);

         await using OracleCommand cmd = conn.CreateCommand();
         cmd.CommandText = sql;
         await cmd.ExecuteNonQueryAsync(cancellationToken);

         return (true, null);
      }
      catch (Exception ex)
      {
         return (false, ex.Message);
      }
   }

   /// <summary>
   /// Shared writer: binds the parameters, runs the command inside one transaction and commits it,
   /// and returns the exception message instead of throwing.
   /// </summary>
   private static async Task<(bool Success, string? Error)> ExecuteSqlAtAsync(InstallSettings settings, string sql, CancellationToken cancellationToken, params object[] parameters)
   {
      try
      {
         string connectionString = BuildConnectionString("DL", settings.DLPassword, settings.DataSource);

         await using OracleConnection conn = new OracleConnection(connectionString);
         await conn.OpenAsync(cancellationToken);

         await using OracleCommand cmd = conn.CreateCommand();
         // The PL/SQL blocks reuse names such as :AltevoHubId, :Code and :Status several times and
         // in an order that differs from the parameter list; binding by name maps each occurrence
         // to its parameter.
         cmd.BindByName = true;
         cmd.CommandText = sql;
         cmd.Parameters.AddRange(parameters);

         await using DbTransaction transaction = await conn.BeginTransactionAsync(cancellationToken);
         // The command has to be enlisted explicitly; the cast is valid because an Oracle
         // connection returns an OracleTransaction.
         cmd.Transaction = (OracleTransaction)transaction;
         await cmd.ExecuteNonQueryAsync(cancellationToken);
         // On an exception before this commit, the transaction is disposed without being
         // committed.
         await transaction.CommitAsync(cancellationToken);

         return (true, null);
      }
      catch (Exception ex)
      {
         return (false, ex.Message);
      }
   }

   /// <summary>
   /// A null value is bound as a one-character Varchar2 parameter holding null, which sends SQL
   /// NULL in place of a typed integer.
   /// </summary>
   private static OracleParameter OpI(string parameterName, int? value)
   {
      return value.HasValue
         ? new OracleParameter(parameterName, OracleDbType.Int32, 100, value.Value, ParameterDirection.Input)
         : new OracleParameter(parameterName, OracleDbType.Varchar2, 1, null, ParameterDirection.Input);
   }

   private static OracleParameter OpS(string parameterName, string? value)
   {
      // The size of 2000 caps the bound string length for every string parameter built here.
      return new OracleParameter(parameterName, OracleDbType.Varchar2, 2000, value, ParameterDirection.Input);
   }

   private static OracleParameter OpD(string parameterName, DateTime? value)
   {
      // Same NULL fallback as OpI, used for dates.
      return value.HasValue
         ? new OracleParameter(parameterName, OracleDbType.Date, 100, value.Value, ParameterDirection.Input)
         : new OracleParameter(parameterName, OracleDbType.Varchar2, 1, null, ParameterDirection.Input);
   }

   private static OracleParameter OpC(string parameterName, char? value)
   {
      // A null char? boxes to null, so the parameter carries no value.
      return new OracleParameter(parameterName, OracleDbType.Char, 1, value, ParameterDirection.Input);
   }

   public static string BuildConnectionString(string userId, string password, string dataSource)
   {
      // Null password or data source become empty strings, so the builder never receives null for
      // them.
      OracleConnectionStringBuilder builder = new OracleConnectionStringBuilder
      {
         UserID = userId,
         Password = password ?? string.Empty,
         DataSource = dataSource ?? string.Empty,
      };

      return builder.ConnectionString;
   }

   /// <summary>
   /// Extracts an individual keyword value from an ADO.NET connection string. The key
   /// match is case-insensitive and ignores embedded spaces, so "User Id" matches
   /// either "UserID=..." or "User Id=...". Returns null when the key is missing or
   /// the connection string cannot be parsed.
   /// </summary>
   public static string? ValueFromConnectionString(string? connectionString, string key)
   {
      if (string.IsNullOrWhiteSpace(connectionString))
      {
         return null;
      }

      try
      {
         DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };

         // DbConnectionStringBuilder matches keys case-insensitively, so an exact or
         // different-case spelling is found here first.
         if (builder.TryGetValue(key, out object? directHit))
         {
            return directHit?.ToString();
         }

         // Spaces are removed from both the requested key and each stored key; for example "User
         // Id" and "UserID" both reduce to "UserID" and then match ignoring case.
         string normalized = key.Replace(" ", string.Empty);
         foreach (string storedKey in builder.Keys)
         {
            if (string.Equals(storedKey.Replace(" ", string.Empty), normalized, StringComparison.OrdinalIgnoreCase))
            {
               return builder[storedKey]?.ToString();
            }
         }

         return null;
      }
      catch (ArgumentException)
      {
         return null;
      }
   }

   public static async Task<(long? Count, string? Error)> GetCountAsync(InstallSettings settings, string sql, (string Name, object? Value) parameter, CancellationToken cancellationToken)
   {
      try
      {
         string connectionString = BuildConnectionString("DL", settings.DLPassword, settings.DataSource);
         await using OracleConnection connection = new(connectionString);
         await connection.OpenAsync(cancellationToken);
         await using OracleCommand command = connection.CreateCommand();
         command.CommandText = sql;
         // A null parameter value is sent as DBNull so the provider binds SQL NULL.
         command.Parameters.Add(new OracleParameter(parameter.Name, parameter.Value ?? DBNull.Value));
         object? result = await command.ExecuteScalarAsync(cancellationToken);
         // A NULL or empty scalar result becomes a fixed error text; otherwise Convert.ToInt64
         // turns whatever numeric type the provider returns into a long.
         return result is null or DBNull ? (null, "Dopyt nevrátil počet.") : (Convert.ToInt64(result), null);
      }
      catch (Exception exception)
      {
         return (null, exception.Message);
      }
   }

   /// <summary>
   /// Collects the first column of every row as strings, skipping NULLs; a query with no rows gives
   /// an empty list, and the list is null only on error.
   /// </summary>
   public static async Task<(List<string>? Values, string? Error)> GetStringsAsync(InstallSettings settings, string sql, CancellationToken cancellationToken)
   {
      try
      {
         string connectionString = BuildConnectionString("DL", settings.DLPassword, settings.DataSource);
         await using OracleConnection connection = new(connectionString);
         await connection.OpenAsync(cancellationToken);
         await using OracleCommand command = connection.CreateCommand();
         command.CommandText = sql;
         List<string> values = [];
         await using OracleDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
         while (await reader.ReadAsync(cancellationToken))
         {
            if (!await reader.IsDBNullAsync(0, cancellationToken)) values.Add(reader.GetString(0));
         }
         return (values, null);
      }
      catch (Exception exception)
      {
         return (null, exception.Message);
      }
   }

   /// <summary>
   /// Both values are null together when the state is unknown.
   /// </summary>
   public sealed record DbScriptState(Version? Release, DateTime? Generated);

   /// <summary>
   /// Minimum database script version required.
   /// </summary>
   public static readonly Version MinimumDatabaseScriptVersion = new(26, 6);

   /// <summary>
   /// Shared instance returned for every unknown or failed read.
   /// </summary>
   private static readonly DbScriptState UnknownScriptState = new(null, null);

   /// <summary>
   /// Reads the latest finished database script release and generation time recorded in
   /// DL_SCR_LOG (e.g. 'CHANGE_ALL_[26.6.1]').
   /// Returns an unknown state when no finished script with a parseable release exists or the query fails.
   /// </summary>
   public static async Task<DbScriptState> GetDbScriptStateAsync(InstallSettings settings, CancellationToken cancellationToken)
   {
      try
      {
         string connectionString = BuildConnectionString("DL", settings.DLPassword, settings.DataSource);
         await using OracleConnection conn = new OracleConnection(connectionString);
         await conn.OpenAsync(cancellationToken);

         await using OracleCommand cmd = conn.CreateCommand();
         // Only finished scripts whose code ends in ']' are read, newest scr_id first, so the
         // first row that parses is the latest release.
         cmd.CommandText = "select l.scr_code, l.scr_generated from dl.dl_scr_log l where l.scr_code like '%]' and l.scr_stop is not null order by l.scr_id desc";
         await using OracleDataReader reader = await cmd.ExecuteReaderAsync(cancellationToken);
         while (await reader.ReadAsync(cancellationToken))
         {
            // scr_generated is parsed from its string form with the current culture; rows whose
            // timestamp does not parse are skipped even if their code holds a valid version.
            if (!DateTime.TryParse(reader[1].ToString(), out DateTime generated))
            {
               continue;
            }

            string code = reader[0].ToString();
            if (string.IsNullOrWhiteSpace(code))
            {
               continue;
            }

            int openIdx = code.IndexOf('[');
            if (openIdx < 0)
            {
               continue;
            }

            // The first ']' is used, and a missing ']' gives -1, which is also below openIdx and
            // skips the row.
            int closeIdx = code.IndexOf(']');
            if (closeIdx < openIdx)
            {
               continue;
            }

            // For 'CHANGE_ALL_[26.6.1]', openIdx is 11 and closeIdx is 18, so Substring(12, 6)
            // yields "26.6.1".
            string versionText = code.Substring(openIdx + 1, closeIdx - openIdx - 1);
            // Text that Version.TryParse rejects, such as an empty bracket pair, moves on to the
            // next older row.
            if (Version.TryParse(versionText, out Version? release))
            {
               return new DbScriptState(release, generated);
            }
         }
         return UnknownScriptState;
      }
      catch (Exception)
      {
         return UnknownScriptState;
      }
   }

   /// <summary>
   /// Reads the latest finished database script release from DL_SCR_LOG, e.g. 26.6.1
   /// from 'CHANGE_ALL_[26.6.1]'. Returns null when the release cannot be determined.
   /// </summary>
   public static async Task<Version?> GetDbVersionAsync(InstallSettings settings, CancellationToken cancellationToken)
   {
      // Discards the generation time; an unknown state yields null.
      return (await GetDbScriptStateAsync(settings, cancellationToken)).Release;
   }
}
