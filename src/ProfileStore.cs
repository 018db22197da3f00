/*
 * Keeps a pair of profiles, display settings and a daily reminder record as JSON text in a SQLite
 * file. Every public method hands a callback to RunAsync, which waits on a one-slot semaphore,
 * opens a fresh unpooled connection on a thread-pool thread, creates both tables if absent and
 * then runs the callback. Profiles sit in the single row with id 1 of profiles, while display and
 * reminder settings are rows of preferences keyed 'display' and 'daily_reminder'. Reminder reads
 * and writes share one transaction, and ClaimReminderAsync stamps the day before returning, a
 * stamp ReleaseReminderAsync can undo.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Fortune.Core;

public static class JsonDefaults
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read, so every
    /// payload this store writes and reads uses the same naming.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

public sealed class ProfileStore
{
    private readonly string _databasePath;
    /// <summary>
    /// One slot means at most one database operation of this instance runs at a time; it only
    /// orders calls made through this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ProfileStore(string databasePath)
    {
        _databasePath = databasePath;
    }

    public Task<Profiles> LoadAsync(CancellationToken cancellationToken = default)
    {
        return RunAsync(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload FROM profiles WHERE id = 1";
            // With no row, ExecuteScalar yields null, the pattern fails and an empty Profiles is
            // returned without writing anything.
            if (command.ExecuteScalar() is not string payload)
            {
                return new Profiles();
            }
            // A stored JSON null deserializes to null and is turned into an exception; each
            // present profile is then normalized, the same step SaveAsync applies before writing.
            var profiles = JsonSerializer.Deserialize<Profiles>(payload, JsonDefaults.Options)
                ?? throw new JsonException("저장된 사용자 정보를 읽을 수 없습니다.");
            return new Profiles(
                profiles.User is { } user ? user.Normalize() : null,
                profiles.Partner is { } partner ? partner.Normalize() : null);
        }, cancellationToken);
    }

    public Task SaveAsync(Profiles profiles, CancellationToken cancellationToken = default)
    {
        // Normalizing happens before RunAsync is called, so an exception from Normalize is thrown
        // straight to the caller and no gate wait or database work starts.
        var normalized = new Profiles(
            profiles.User is { } user ? user.Normalize() : null,
            profiles.Partner is { } partner ? partner.Normalize() : null);
        return RunAsync(connection =>
        {
            using var command = connection.CreateCommand();
            // The CHECK on id allows only row 1, so this upsert always replaces the one stored
            // payload rather than adding rows.
            command.CommandText = """
                INSERT INTO profiles(id, payload) VALUES(1, $payload)
                ON CONFLICT(id) DO UPDATE SET payload = excluded.payload
                """;
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(normalized, JsonDefaults.Options));
            command.ExecuteNonQuery();
            // The true is only there so the generic RunAsync can be used; the Task<bool> is
            // returned as a plain Task.
            return true;
        }, cancellationToken);
    }

    public Task<DailyReminderSettings> LoadReminderAsync(CancellationToken cancellationToken = default)
    {
        // No transaction is passed, so ReadReminder opens and commits its own if it has to create
        // the default row.
        return RunAsync(connection => ReadReminder(connection), cancellationToken);
    }

    public Task SaveReminderAsync(
        DailyReminderSettings settings,
        DateTime localNow,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before queueing, so invalid settings throw synchronously and nothing is
        // written.
        settings.Validate();
        return RunAsync(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var current = ReadReminder(connection, transaction);
            // Only Enabled, Hour and Minute count as a schedule change; for example moving from
            // 9:00 to 9:30 sets ScheduledFrom to localNow, while re-saving 9:00 keeps the stored
            // ScheduledFrom.
            var scheduleChanged = current.Enabled != settings.Enabled
                || current.Hour != settings.Hour
                || current.Minute != settings.Minute;
            // LastNotifiedDate is always carried over from the stored record, so saving settings
            // cannot alter which day was last claimed.
            WriteReminder(
                connection,
                transaction,
                settings with
                {
                    LastNotifiedDate = current.LastNotifiedDate,
                    ScheduledFrom = scheduleChanged ? localNow : current.ScheduledFrom,
                });
            transaction.Commit();
            return true;
        }, cancellationToken);
    }

    public Task<DailyReminderSettings?> ClaimReminderAsync(
        DateTime localNow,
        CancellationToken cancellationToken = default)
    {
        return RunAsync<DailyReminderSettings?>(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var settings = ReadReminder(connection, transaction);
            // When not due, the method returns without Commit; if ReadReminder had just inserted
            // the default row inside this transaction, disposing it rolls that insert back.
            if (!settings.IsDue(localNow))
            {
                return null;
            }
            // The day is written in the same transaction as the read, and the record from before
            // the claim is returned so its LastNotifiedDate can serve as previousDay for
            // ReleaseReminderAsync.
            var claimed = settings with { LastNotifiedDate = DateOnly.FromDateTime(localNow) };
            WriteReminder(connection, transaction, claimed);
            transaction.Commit();
            return settings;
        }, cancellationToken);
    }

    public Task ReleaseReminderAsync(DateOnly claimedDay, DateOnly? previousDay)
    {
        // It runs with CancellationToken.None so undoing a claim cannot be cancelled; previousDay
        // is restored only while the stored date still equals claimedDay, so if another write
        // changed it, that value is left alone.
        return RunAsync(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var settings = ReadReminder(connection, transaction);
            if (settings.LastNotifiedDate == claimedDay)
            {
                WriteReminder(connection, transaction, settings with { LastNotifiedDate = previousDay });
            }
            transaction.Commit();
            return true;
        }, CancellationToken.None);
    }

    public Task<DisplaySettings> LoadDisplayAsync(CancellationToken cancellationToken = default)
    {
        return RunAsync(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT payload FROM preferences WHERE key = 'display'";
            if (command.ExecuteScalar() is not string payload)
            {
                // This default is returned but not stored, unlike the reminder default.
                return new DisplaySettings(100, "batang", "normal");
            }
            var settings = JsonSerializer.Deserialize<DisplaySettings>(payload, JsonDefaults.Options)
                ?? throw new JsonException("저장된 화면 설정을 읽을 수 없습니다.");
            // The result of Validate is what the caller receives.
            return settings.Validate();
        }, cancellationToken);
    }

    public Task SaveDisplayAsync(DisplaySettings settings, CancellationToken cancellationToken = default)
    {
        settings.Validate();
        return RunAsync(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO preferences(key, payload) VALUES('display', $payload)
                ON CONFLICT(key) DO UPDATE SET payload = excluded.payload
                """;
            command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(settings, JsonDefaults.Options));
            command.ExecuteNonQuery();
            return true;
        }, cancellationToken);
    }

    private static DailyReminderSettings ReadReminder(
        SqliteConnection connection,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is given that transaction, so the caller's transaction is attached here.
        command.Transaction = transaction;
        command.CommandText = "SELECT payload FROM preferences WHERE key = 'daily_reminder'";
        if (command.ExecuteScalar() is string payload)
        {
            return (JsonSerializer.Deserialize<DailyReminderSettings>(payload, JsonDefaults.Options)
                ?? throw new JsonException("저장된 알림 설정을 읽을 수 없습니다."))
                .Validate();
        }
        // Without a caller transaction the method calls itself once inside an owned transaction;
        // that inner call still finds no row, takes the creation branch and the insert is
        // committed here.
        if (transaction is null)
        {
            using var ownedTransaction = connection.BeginTransaction();
            var settings = ReadReminder(connection, ownedTransaction);
            ownedTransaction.Commit();
            return settings;
        }
        // The new record is stamped with the machine's local time, not a time supplied by the
        // caller.
        var created = new DailyReminderSettings(false, 9, 0, true, null, DateTime.Now);
        WriteReminder(connection, transaction, created);
        return created;
    }

    private static void WriteReminder(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        DailyReminderSettings settings)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO preferences(key, payload) VALUES('daily_reminder', $payload)
            ON CONFLICT(key) DO UPDATE SET payload = excluded.payload
            """;
        command.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(settings, JsonDefaults.Options));
        command.ExecuteNonQuery();
    }

    private async Task<T> RunAsync<T>(
        Func<SqliteConnection, T> action,
        CancellationToken cancellationToken)
    {
        // The wait sits outside try, so if it is cancelled the semaphore was never taken and
        // Release is not called.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await Task.Run(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // GetFullPath resolves a relative path against the current directory before its
                // parent folder is created.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);
                // DefaultTimeout is in seconds; with pooling off, disposing the connection closes
                // the database file each time.
                var builder = new SqliteConnectionStringBuilder
                {
                    DataSource = _databasePath,
                    DefaultTimeout = 10,
                    Pooling = false,
                };
                using var connection = new SqliteConnection(builder.ToString());
                connection.Open();
                // IF NOT EXISTS makes this schema step a no-op on every call after the first.
                using (var initialize = connection.CreateCommand())
                {
                    initialize.CommandText = """
                        CREATE TABLE IF NOT EXISTS profiles (
                            id INTEGER PRIMARY KEY CHECK(id = 1),
                            payload TEXT NOT NULL
                        );
                        CREATE TABLE IF NOT EXISTS preferences (
                            key TEXT PRIMARY KEY,
                            payload TEXT NOT NULL
                        );
                        """;
                    initialize.ExecuteNonQuery();
                }
                // Cancellation is checked again after setup, but once action starts it runs to the
                // end.
                cancellationToken.ThrowIfCancellationRequested();
                return action(connection);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
