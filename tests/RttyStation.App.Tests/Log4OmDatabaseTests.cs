/*
 * Tests reading worked-before data from a logging database, once from a MySQL server and once from
 * a SQLite file. Each test builds its own tables, calls Log4OmDatabase.Read, checks which table
 * was chosen and the QSOs returned, then loads them into a WorkedIndex with a small country list
 * to check status by call, grid and band. A third test checks that a refused login reaches the
 * caller as a MySqlException. Admin creates the database, users and tables as root before each
 * MySQL test.
 */
using Microsoft.Data.Sqlite;
using MySqlConnector;
using RttyStation.Core.Config;
using RttyStation.Core.Dxcc;
using RttyStation.Core.Log;

namespace RttyStation.App.Tests;

/// <summary>
/// Worked-before status from a Log4OM log: MariaDB on 127.0.0.1 (started by .ci/run) and a
/// SQLite file. The test makes the database, its users and the log table.
/// </summary>
public sealed class Log4OmDatabaseTests
{
    private const string Database = "rttystation_log4om_test";

    private static readonly CountryLookup Countries = CountryLookup.Parse(
        "Germany: 14: 28: EU: 51.00: -10.00: -1.0: DL:\n    DA,DB,DC,DD,DE,DF,DG,DH,DI,DJ,DK,DL,DM,DN,DO,DP,DQ,DR;\n" +
        "Italy: 15: 28: EU: 42.82: -12.58: -1.0: I:\n    I;\n" +
        "United States: 05: 08: NA: 37.53: 91.67: 5.0: K:\n    K,N,W;\n");

    [Fact]
    public void MySqlLogMarksCallCountryAndGridAsWorkedOnItsBand()
    {
        // The log rows carry mixed-case bands and an empty call; the read is expected to
        // lower-case the band and drop the empty row. The second table, with other column names,
        // must not be the one picked.
        Admin($"CREATE DATABASE IF NOT EXISTS {Database}",
              "CREATE OR REPLACE USER 'rttylog'@'%'",
              $"GRANT SELECT ON {Database}.* TO 'rttylog'@'%'",
              $"CREATE OR REPLACE TABLE {Database}.log (callsign VARCHAR(20), band VARCHAR(8), gridsquare VARCHAR(8))",
              $"CREATE OR REPLACE TABLE {Database}.other (`call` VARCHAR(20), freq DOUBLE)",
              $"INSERT INTO {Database}.log VALUES ('DL1ABC', '20M', 'JO62QM'), ('W1AW', '40m', 'FN31'), ('', '20m', NULL)");
        // No password is set because the user was created without one; the grant allows reading
        // only.
        var config = new AppConfig
        {
            Log4OmDbType = "MySql", Log4OmDbHost = "127.0.0.1", Log4OmDbPort = 3306, Log4OmDbName = Database, Log4OmDbUser = "rttylog",
        };

        var result = Log4OmDatabase.Read(config);

        Assert.Equal("log", result.Table);
        Assert.Equal(new[] { new WorkedQso("DL1ABC", "20m", "JO62QM"), new WorkedQso("W1AW", "40m", "FN31") }, result.Qsos);
        var index = Index(result);
        // Same call and band: worked before; same country on another band: new on band; unworked
        // grid: new grid, which ranks above new call; worked grid but new call: new call; unworked
        // country: new country.
        Assert.Equal(WorkedStatus.WorkedBefore, index.Evaluate("DL1ABC", "JO62", "20m"));
        Assert.Equal(WorkedStatus.NewDxccOnBand, index.Evaluate("DL1ABC", "JO62", "40m"));
        Assert.Equal(WorkedStatus.NewGrid, index.Evaluate("DK2XX", "JO61", "20m"));
        Assert.Equal(WorkedStatus.NewCall, index.Evaluate("DK2XX", "JO62", "20m"));
        Assert.Equal(WorkedStatus.NewDxcc, index.Evaluate("I2ABC", "JN45", "20m"));
    }

    [Fact]
    public void SqliteLogWithoutBandTakesTheBandFromTheFrequency()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("log4om").FullName, "log.sqlite");
        using (var db = new SqliteConnection($"Data Source={path}"))
        {
            db.Open();
            using var create = db.CreateCommand();
            create.CommandText = "CREATE TABLE qso (call TEXT, frequency REAL, locator TEXT)";
            create.ExecuteNonQuery();
            using var insert = db.CreateCommand();
            insert.CommandText = "INSERT INTO qso VALUES ($call, $freq, $grid)";
            insert.Parameters.AddWithValue("$call", "DL1ABC");
            // Frequency is in hertz; 14,074,000 Hz must map to the 20 m band since the table has
            // no band column.
            insert.Parameters.AddWithValue("$freq", 14074000.0);
            insert.Parameters.AddWithValue("$grid", "JO62");
            insert.ExecuteNonQuery();
        }
        // Clearing the pools closes the pooled connection so the file is released before Read
        // opens it.
        SqliteConnection.ClearAllPools();

        var result = Log4OmDatabase.Read(new AppConfig { Log4OmDbType = "Sqlite", Log4OmSqlitePath = path });

        Assert.Equal("qso", result.Table);
        Assert.Equal(new WorkedQso("DL1ABC", "20m", "JO62"), Assert.Single(result.Qsos));
        Assert.Equal(WorkedStatus.WorkedBefore, Index(result).Evaluate("DL1ABC", "JO62", "20m"));
    }

    [Fact]
    public void WrongPasswordComesBackAsAnError()
    {
        Admin($"CREATE DATABASE IF NOT EXISTS {Database}",
              "CREATE OR REPLACE USER 'rttylogpw'@'%' IDENTIFIED BY 'secret'");
        // The stored protected password does not match the one the user was created with, so the
        // server must refuse the login.
        var config = new AppConfig
        {
            Log4OmDbType = "MySql", Log4OmDbHost = "127.0.0.1", Log4OmDbName = Database, Log4OmDbUser = "rttylogpw",
            Log4OmDbPasswordProtected = "bm85TIXhD2O3cFRcRG==",
        };

        // ThrowsAny accepts MySqlException or a subclass; the driver's message must mention the
        // denial.
        var error = Assert.ThrowsAny<MySqlException>(() => Log4OmDatabase.Read(config));
        Assert.Contains("denied", error.Message, StringComparison.OrdinalIgnoreCase);
    }

    private static WorkedIndex Index(Log4OmReadResult result)
    {
        var index = new WorkedIndex(Countries);
        foreach (var q in result.Qsos) index.Add(q.Call, q.Band, q.Grid);
        return index;
    }

    /// <summary>Runs statements as the server's root user over its Unix socket (CI runs as root).</summary>
    private static void Admin(params string[] statements)
    {
        // Connects over the server's Unix socket as root with no password.
        using var connection = new MySqlConnection("Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root");
        connection.Open();
        foreach (var sql in statements)
        {
            using var command = new MySqlCommand(sql, connection);
            command.ExecuteNonQuery();
        }
    }
}
