/*
 * Wraps the mariadb and psql command-line clients so tests can create, seed, query and drop
 * databases. It also loads the example connector configs with a given database name and turns a
 * config entry into a ready SqlConnector. Every client call goes through Run, which starts the
 * process with the shared user as login and password, writes optional input, and throws with the
 * client's error output when the exit code is not zero. NewName makes the database names, and the
 * callers drop what they created.
 */
using System.Diagnostics;
using BraroLio.Connectors.SQL;
using BraroLio.Shared.Connectors;
using BraroLio.Shared.DTOs;
using BraroLio.Tests.Hub;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BraroLio.Tests.SQL;

/// <summary>
/// Makes databases of their own on the local MariaDB (127.0.0.1:3306) and PostgreSQL servers
/// (127.0.0.1 and the second CCX node's 127.0.0.2, port 5432) from the README's seed files, with
/// the servers' own clients, as the README does; and reads the README's example configs.
/// </summary>
public static class SqlDatabases
{
    /// <summary>
    /// The one value serves as the user name and as the password on both servers.
    /// </summary>
    public const string User = "brarolio";

    /// <summary>
    /// The N format gives 32 hex digits; with prefix "example" the 17-character head leaves room
    /// for 23 of them before the cut at 40.
    /// </summary>
    public static string NewName(string prefix) => $"brarolio_{prefix}_{Guid.NewGuid():N}"[..40];

    public static void CreateMariaDb(string database, string seedFile)
    {
        // Any database left over with this name is dropped first, so the create does not fail.
        Run("mariadb", $"-h127.0.0.1 -P3306 -u{User} -p{User} -e \"DROP DATABASE IF EXISTS {database}; CREATE DATABASE {database}\"");
        // The seed script goes in through standard input, since this call names the database but
        // no script.
        Run("mariadb", $"-h127.0.0.1 -P3306 -u{User} -p{User} {database}", File.ReadAllText(seedFile));
    }

    public static void CreatePostgres(string host, string database, string seedFile, string variables = "")
    {
        // psql connects to the postgres database, because a database cannot be dropped or created
        // while connected to it; ON_ERROR_STOP makes a failing statement end psql with a nonzero
        // exit, which Run turns into an exception.
        Run("psql", $"-h {host} -U {User} -d postgres -v ON_ERROR_STOP=1 -q -c \"DROP DATABASE IF EXISTS {database}\" -c \"CREATE DATABASE {database}\"");
        // variables is inserted into the command line as it stands, for example -v options that
        // the seed script reads.
        Run("psql", $"-h {host} -U {User} -d {database} -v ON_ERROR_STOP=1 -q {variables} -f {seedFile}");
    }

    public static void DropMariaDb(string database) =>
        Run("mariadb", $"-h127.0.0.1 -P3306 -u{User} -p{User} -e \"DROP DATABASE IF EXISTS {database}\"");

    public static void DropPostgres(string host, string database) =>
        Run("psql", $"-h {host} -U {User} -d postgres -q -c \"DROP DATABASE IF EXISTS {database} WITH (FORCE)\"");

    /// <summary>
    /// Any client other than "mariadb" goes to psql; -N -B prints tab-separated rows without a
    /// header, and -At prints unaligned rows with '|' between fields.
    /// </summary>
    public static string Query(string client, string host, string database, string sql) => client == "mariadb"
        ? Run("mariadb", $"-h{host} -P3306 -u{User} -p{User} -N -B {database} -e \"{sql}\"")
        : Run("psql", $"-h {host} -U {User} -d {database} -At -c \"{sql}\"");

    /// <summary>
    /// The README's example config with each connector's "database" property set to the given one.
    /// </summary>
    public static JArray Config(string file, string database)
    {
        var config = JArray.Parse(File.ReadAllText(Path.Combine(HubFixture.Root, "stubs/Cloud", file)));
        foreach (var connector in config)
            connector["Properties"]["database"] = database;
        return config;
    }

    public static string WriteTemp(JArray config)
    {
        var path = Path.Combine(Path.GetTempPath(), $"brarolio-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, config.ToString());
        return path;
    }

    /// <summary>
    /// First throws if no connector in the config has the id.
    /// </summary>
    public static ConnectorDTO Connector(JArray config, int id) =>
        JsonConvert.DeserializeObject<ConnectorDTO>(config.First(x => x["Id"].Value<int>() == id).ToString());

    public static SqlConnector SqlConnector(ConnectorDTO connector) =>
        new(connector, NullLogger<BaseConnector>.Instance, new MemoryCache(new MemoryCacheOptions()), new BaseConnectorHelper(null));

    public static string Seed(string path) => Path.Combine(HubFixture.Root, path);

    private static string Run(string client, string arguments, string input = null)
    {
        var start = new ProcessStartInfo(client, arguments)
        {
            RedirectStandardInput = input != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // psql reads its password from PGPASSWORD; mariadb gets it through -p instead.
        start.Environment["PGPASSWORD"] = User;
        using var process = Process.Start(start);
        if (input != null)
        {
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }
        // Standard output is read in the background while standard error is read here, so neither
        // pipe can fill up and stall the client.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{client} {arguments}: {error}");
        // Trim drops the trailing newline, so a single value compares directly with a literal.
        return output.Result.Trim();
    }
}
