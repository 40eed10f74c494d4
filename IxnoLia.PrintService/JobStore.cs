/*
 * Persists print jobs and their bookkeeping in a SQLite file: the jobs table, an append-only log
 * of state changes, a key/value table of the latest service events, and an outbox of usage
 * records. Call InitializeAsync first, because it creates the tables and adds any newer columns.
 * AcceptAsync inserts an incoming event as a queued job. TransitionAsync moves the job through
 * states checked by JobStates, and on submission it can queue a usage record that
 * PendingUsageAsync, AcknowledgeUsageAsync and FailUsageAttemptAsync drain. Each public method
 * opens its own connection, and multi-step writes share one transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace IxnoLia.PrintService;

/// <summary>
/// All state lives in the database file, so several instances pointed at the same path see the same
/// jobs; the only in-memory state is the path and the clock.
/// </summary>
public sealed class JobStore
{
    private readonly string _databasePath;
    /// <summary>
    /// Supplies every timestamp the class writes, formatted with "O" so that stored UTC strings
    /// sort chronologically as text.
    /// </summary>
    private readonly TimeProvider _time;

    public JobStore(string databasePath, TimeProvider? timeProvider = null)
    {
        _databasePath = databasePath;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Pooling is off, so each OpenAsync creates a fresh physical connection that is closed when
    /// the caller disposes it.
    /// </summary>
    private string ConnectionString
    {
        get
        {
            return new SqliteConnectionStringBuilder
            {
                DataSource = _databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString();
        }
    }

    /// <summary>
    /// Safe to run repeatedly, because every CREATE uses IF NOT EXISTS and each column is added
    /// only when table_info shows it is absent.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Creates the parent directory of the database file, since SQLite creates a missing file
        // but not its folders.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath))!);
        using var connection = await OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        // The UNIQUE(source, event_id, purpose) constraint on jobs is what lets AcceptAsync detect
        // a repeated event. WAL journaling and synchronous=FULL are set here once for the file.
        command.CommandText = """
PRAGMA journal_mode=WAL;
PRAGMA synchronous=FULL;
PRAGMA foreign_keys=ON;
CREATE TABLE IF NOT EXISTS jobs (
  job_id TEXT PRIMARY KEY, source TEXT NOT NULL, event_id TEXT NOT NULL, purpose TEXT NOT NULL,
  event_type TEXT NOT NULL, show_id TEXT, event_number INTEGER, item_title TEXT, buyer_username TEXT,
  price TEXT, currency TEXT, quantity INTEGER, received_at TEXT NOT NULL, status TEXT NOT NULL,
  attempt_count INTEGER NOT NULL DEFAULT 0, last_error TEXT, template_id TEXT NOT NULL,
  template_version TEXT NOT NULL, template_checksum TEXT NOT NULL, printer_id TEXT NOT NULL, printer_queue TEXT NOT NULL,
  event_snapshot TEXT NOT NULL, fingerprint TEXT NOT NULL, updated_at TEXT NOT NULL,
  UNIQUE(source, event_id, purpose)
);
CREATE TABLE IF NOT EXISTS job_state_events (
  sequence INTEGER PRIMARY KEY AUTOINCREMENT, job_id TEXT NOT NULL REFERENCES jobs(job_id),
  prior_state TEXT, next_state TEXT NOT NULL, occurred_at TEXT NOT NULL, attempt_number INTEGER NOT NULL,
  reason TEXT
);
CREATE TABLE IF NOT EXISTS service_state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS usage_outbox (
  usage_event_id TEXT PRIMARY KEY, job_id TEXT NOT NULL UNIQUE REFERENCES jobs(job_id),
  event_id TEXT NOT NULL, operation_id TEXT NOT NULL, source TEXT NOT NULL,
  print_type TEXT NOT NULL, printed_at TEXT NOT NULL, quantity INTEGER NOT NULL,
  status TEXT NOT NULL, attempt_count INTEGER NOT NULL DEFAULT 0,
  last_attempt_at TEXT, acknowledged_at TEXT, last_error TEXT
);
CREATE INDEX IF NOT EXISTS ix_usage_outbox_pending
  ON usage_outbox(status, printed_at);
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Brings a jobs table created before these columns existed up to date. print_mode has a
        // NOT NULL default of 'fake', so rows that existed before this column was added read back
        // as fake mode.
        foreach (var (name, definition) in new[]{("print_mode","TEXT NOT NULL DEFAULT 'fake'"),("template_snapshot","TEXT"),("printer_snapshot","TEXT"),("render_width_pixels","INTEGER"),("render_height_pixels","INTEGER"),("render_dpi","INTEGER"),("render_checksum","TEXT"),("windows_job_id","TEXT"),("spool_submitted_at","TEXT"),("spool_acknowledgement","TEXT"),("last_spool_error","TEXT")})
        {
            if (!await HasColumnAsync(connection, name, cancellationToken))
            {
                var alter = connection.CreateCommand();
                // The column name and definition come only from the fixed array above, so
                // interpolating them into the DDL takes no outside input.
                alter.CommandText = $"ALTER TABLE jobs ADD COLUMN {name} {definition}";
                await alter.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }

    /// <summary>
    /// foreign_keys and busy_timeout are per-connection settings, so they must be applied on every
    /// open. Because of the 5000 ms timeout, a writer blocked by another connection waits up to
    /// five seconds before failing. The caller owns and must dispose the returned connection.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        await command.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// Returns success for a new event and also for an exact resend, telling the two apart by the
    /// result code. The job row, its three ingestion transitions and the last_accepted_event marker
    /// are written in one transaction, so a failure leaves none of them behind.
    /// </summary>
    public async Task<IngestionResult> AcceptAsync(
        CanonicalEvent value,
        string purpose,
        TemplateSnapshot template,
        PrinterSnapshot printer,
        string printMode = "fake",
        CancellationToken cancellationToken = default)
    {
        // The fingerprint is stored with the job so that a later insert hitting the same (source,
        // event_id, purpose) key can be compared against it.
        var snapshot = EventValidation.Snapshot(value);
        var fingerprint = EventValidation.Fingerprint(value);
        var now = _time.GetUtcNow().ToString("O");
        var jobId = Guid.NewGuid().ToString("D");

        using var connection = await OpenAsync(cancellationToken);
        SqliteTransaction? transaction = null;
        try
        {
            transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                // The source is a fixed literal, and the job starts directly in 'queued' with
                // attempt_count defaulting to 0; the received, validated and queued history is
                // recorded separately below.
                insert.CommandText = """
INSERT INTO jobs(job_id,source,event_id,purpose,event_type,show_id,event_number,item_title,buyer_username,price,currency,quantity,received_at,status,template_id,template_version,template_checksum,printer_id,printer_queue,event_snapshot,fingerprint,updated_at,print_mode,template_snapshot,printer_snapshot)
VALUES($job,'whatnot',$event,$purpose,$type,$show,$number,$title,$buyer,$price,$currency,$quantity,$now,'queued',$template,$version,$templateChecksum,$printer,$queue,$snapshot,$fingerprint,$now,$printMode,$templateSnapshot,$printerSnapshot);
""";
                Add(insert, "$job", jobId); Add(insert,"$event",value.EventId); Add(insert,"$purpose",purpose); Add(insert,"$type",value.EventType);
                Add(insert,"$show",value.ShowId); Add(insert,"$number",value.EventNumber); Add(insert,"$title",value.ItemTitle); Add(insert,"$buyer",value.BuyerUsername);
                // Price is stored as invariant-culture text, so a value of 12.50 is written as
                // "12.50" whatever the machine's locale; Read parses it back with the same
                // culture.
                Add(insert,"$price",value.Price?.ToString(CultureInfo.InvariantCulture)); Add(insert,"$currency",value.Currency); Add(insert,"$quantity",value.Quantity);
                Add(insert,"$now",now); Add(insert,"$template",template.Id); Add(insert,"$version",template.Version); Add(insert,"$templateChecksum",template.Checksum);
                Add(insert,"$printer",printer.Id); Add(insert,"$queue",printer.QueueName); Add(insert,"$snapshot",snapshot); Add(insert,"$fingerprint",fingerprint);
                Add(insert,"$templateSnapshot",JsonSerializer.Serialize(template,JsonDefaults.Options));
                Add(insert,"$printerSnapshot",JsonSerializer.Serialize(printer,JsonDefaults.Options));
                Add(insert,"$printMode",printMode);
                await insert.ExecuteNonQueryAsync(cancellationToken);
                // These three rows replay the ingestion steps with one shared timestamp, attempt
                // number 0 and the reason "ingestion". The first row has a null prior state.
                foreach (var (prior,next) in new[]{(null,"received"),("received","validated"),("validated","queued")})
                    await InsertTransitionAsync(connection,transaction,jobId,prior,next,0,"ingestion",now,cancellationToken);
                await SetStateAsync(connection,transaction,"last_accepted_event",$"{value.EventId}|{now}",cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                return new(true,"accepted",jobId,value.EventId,"queued",null);
            }
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            // A constraint error here is most often a duplicate event key. The lookup that follows
            // runs on a new connection after the rollback.
            await transaction!.RollbackAsync(cancellationToken);
            var existing = await FindByEventAsync(value.EventId,purpose,cancellationToken);
            // Matching fingerprints mean a resend of the same content, so the stored job and its
            // current status are returned as success. A different fingerprint, or no row found, is
            // reported as event_conflict with success false.
            if(existing is not null && existing.Fingerprint==fingerprint)
                return new(true,"already_received",existing.JobId,existing.EventId,existing.Status,null);
            return new(false,"event_conflict",existing?.JobId,value.EventId,existing?.Status,"eventId was reused with different canonical content");
        }
        finally { if (transaction is not null) transaction.Dispose(); }
    }

    /// <summary>
    /// The source is fixed in the query, so only jobs inserted by AcceptAsync can match. The unique
    /// key means at most one row is returned.
    /// </summary>
    public async Task<JobRecord?> FindByEventAsync(string eventId,string purpose,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var c=connection.CreateCommand();c.CommandText="SELECT * FROM jobs WHERE source='whatnot' AND event_id=$event AND purpose=$purpose";
        Add(c,"$event",eventId);Add(c,"$purpose",purpose);using var r=await c.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken)?Read(r):null;
    }

    public async Task<JobRecord?> FindByJobAsync(string jobId,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);var c=connection.CreateCommand();
        c.CommandText="SELECT * FROM jobs WHERE job_id=$job";Add(c,"$job",jobId);
        using var r=await c.ExecuteReaderAsync(cancellationToken);return await r.ReadAsync(cancellationToken)?Read(r):null;
    }

    public async Task<IReadOnlyList<JobRecord>> RecentJobsAsync(int limit=20,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);var c=connection.CreateCommand();
        // The limit is clamped, so 0 becomes 1 and 500 becomes 100.
        c.CommandText="SELECT * FROM jobs ORDER BY received_at DESC LIMIT $limit";Add(c,"$limit",Math.Clamp(limit,1,100));
        var result=new List<JobRecord>();using var r=await c.ExecuteReaderAsync(cancellationToken);
        while(await r.ReadAsync(cancellationToken))result.Add(Read(r));return result;
    }

    public async Task<JobRecord?> LatestJobByPurposeAsync(string purpose,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);var c=connection.CreateCommand();
        c.CommandText="SELECT * FROM jobs WHERE purpose=$purpose ORDER BY received_at DESC LIMIT 1";Add(c,"$purpose",purpose);
        using var r=await c.ExecuteReaderAsync(cancellationToken);return await r.ReadAsync(cancellationToken)?Read(r):null;
    }

    /// <summary>
    /// Returns the oldest queued job for one print mode without changing it; the job stays queued
    /// until a caller moves it with TransitionAsync.
    /// </summary>
    public async Task<JobRecord?> NextQueuedAsync(string printMode="fake",CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);var c=connection.CreateCommand();
        c.CommandText="SELECT * FROM jobs WHERE status='queued' AND print_mode=$printMode ORDER BY received_at LIMIT 1";
        Add(c,"$printMode",printMode);
        using var r=await c.ExecuteReaderAsync(cancellationToken);
        return await r.ReadAsync(cancellationToken)?Read(r):null;
    }

    /// <summary>
    /// Reads the current state, checks the move against JobStates, then updates the row, appends a
    /// history entry and updates related state, all in one transaction. An unknown job throws
    /// job_not_found, and a disallowed move throws illegal_state_transition:prior:next with nothing
    /// written.
    /// </summary>
    public async Task TransitionAsync(string jobId,string next,string? reason=null,CancellationToken cancellationToken=default,SpoolResult? spool=null)
    {
        using var connection=await OpenAsync(cancellationToken);
        using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        var readCommand=connection.CreateCommand();readCommand.Transaction=transaction;
        readCommand.CommandText="SELECT status,attempt_count,purpose,event_id,event_type,print_mode,template_snapshot FROM jobs WHERE job_id=$job";
        Add(readCommand,"$job",jobId);
        using var reader=await readCommand.ExecuteReaderAsync(cancellationToken);
        if(!await reader.ReadAsync(cancellationToken))throw new InvalidOperationException("job_not_found");
        var prior=reader.GetString(0);int attempts=reader.GetInt32(1);var purpose=reader.GetString(2);
        var eventId=reader.GetString(3);var eventType=reader.GetString(4);var storedPrintMode=reader.GetString(5);
        var templateJson=reader.IsDBNull(6)?null:reader.GetString(6);
        // The reader is disposed once its values are copied, so it is not left open while the same
        // connection runs the update.
        reader.Dispose();
        if(!JobStates.CanTransition(prior,next))throw new InvalidOperationException($"illegal_state_transition:{prior}:{next}");
        // Only entering rendering counts as a new attempt. For example, a job with attempt_count 1
        // that is re-queued and moves to rendering again is stored with 2, and that number is also
        // written to the history row.
        if(next=="rendering")attempts++;
        var now=_time.GetUtcNow().ToString("O");
        var update=connection.CreateCommand();update.Transaction=transaction;
        // last_error takes the reason on the three failure-like states, is cleared on submitted,
        // and otherwise keeps its value. windows_job_id and spool_acknowledgement keep their old
        // values when no spool result is passed (COALESCE). last_spool_error changes only on
        // unknown_submission or retryable_failure when a spool error is present.
        update.CommandText="""
UPDATE jobs SET status=$next,attempt_count=$attempt,
  last_error=CASE WHEN $next IN ('retryable_failure','permanent_failure','unknown_submission') THEN $error WHEN $next='submitted' THEN NULL ELSE last_error END,
  updated_at=$now,
  windows_job_id=COALESCE($windowsJobId,windows_job_id),
  spool_submitted_at=CASE WHEN $next='submitted' THEN $now ELSE spool_submitted_at END,
  spool_acknowledgement=COALESCE($ack,spool_acknowledgement),
  last_spool_error=CASE WHEN $next IN ('unknown_submission','retryable_failure') AND $spoolError IS NOT NULL THEN $spoolError ELSE last_spool_error END
WHERE job_id=$job
""";
        Add(update,"$next",next);Add(update,"$attempt",attempts);Add(update,"$error",reason);Add(update,"$now",now);Add(update,"$job",jobId);
        Add(update,"$windowsJobId",spool?.WindowsJobId);Add(update,"$ack",spool?.Acknowledgement);
        // A spool error exists only for a spool result with Accepted false, and its text is that
        // result's Acknowledgement.
        Add(update,"$spoolError",spool is { Accepted:false }?spool.Acknowledgement:null);
        await update.ExecuteNonQueryAsync(cancellationToken);
        await InsertTransitionAsync(connection,transaction,jobId,prior,next,attempts,reason,now,cancellationToken);
        // Submitting records last_submission. Live jobs in physical mode also queue a usage record
        // in the same transaction, so the job's status and its usage record are committed
        // together.
        if(next=="submitted"){
            await SetStateAsync(connection,transaction,"last_submission",$"{jobId}|{now}",cancellationToken);
            if(purpose=="live"&&storedPrintMode=="physical"){
                var templateSnapshot=Deserialize<TemplateSnapshot>(templateJson);
                // The print type comes from the template role stored with the job, falling back to
                // the event type. For example, a null role with event type auction_sale gives
                // "auction" and the usage id "live_selling:E1:auction" for event E1.
                var printType=UsagePrintType(eventType,templateSnapshot?.Role);
                var usageId=$"live_selling:{eventId}:{printType}";
                var usage=connection.CreateCommand();usage.Transaction=transaction;
                // ON CONFLICT on usage_event_id makes a second submission that builds the same
                // usage id a no-op, so a usage record for that event and print type is inserted at
                // most once. The job id also serves as the operation id.
                usage.CommandText="""
INSERT INTO usage_outbox(usage_event_id,job_id,event_id,operation_id,source,print_type,printed_at,quantity,status,attempt_count)
VALUES($usage,$job,$event,$operation,'live_selling',$type,$printed,1,'pending',0)
ON CONFLICT(usage_event_id) DO NOTHING
""";
                Add(usage,"$usage",usageId);Add(usage,"$job",jobId);Add(usage,"$event",eventId);Add(usage,"$operation",jobId);
                Add(usage,"$type",printType);Add(usage,"$printed",now);
                await usage.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        // EndsWith("failure") covers both retryable_failure and permanent_failure. The stored
        // value has the form jobId|reason|timestamp, with an empty reason segment when no reason
        // was passed.
        if(next.EndsWith("failure",StringComparison.Ordinal)||next=="unknown_submission")
            await SetStateAsync(connection,transaction,"last_error",$"{jobId}|{reason}|{now}",cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }


    /// <summary>
    /// Stores the rendered image's size, DPI and checksum, but only while the job is still
    /// rendering. If no row matches, because the job moved on or does not exist,
    /// render_state_changed is thrown. This is a single statement with no transaction.
    /// </summary>
    public async Task RecordRenderAsync(string jobId,RenderArtifact artifact,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var command=connection.CreateCommand();
        command.CommandText="""
UPDATE jobs SET render_width_pixels=$width,render_height_pixels=$height,render_dpi=$dpi,
  render_checksum=$checksum WHERE job_id=$job AND status='rendering'
""";
        Add(command,"$width",artifact.WidthPixels);Add(command,"$height",artifact.HeightPixels);
        Add(command,"$dpi",artifact.Dpi);Add(command,"$checksum",artifact.Checksum);Add(command,"$job",jobId);
        if(await command.ExecuteNonQueryAsync(cancellationToken)!=1)throw new InvalidOperationException("render_state_changed");
    }
    /// <summary>
    /// Run at startup to settle jobs left mid-flight. A job that was submitting may or may not have
    /// reached the spooler, so it becomes unknown_submission. A job in rendering or ready_to_submit
    /// is failed as retryable and then queued again. Each call to TransitionAsync is its own
    /// transaction and goes through the same legality check.
    /// </summary>
    public async Task RecoverAsync(CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var c=connection.CreateCommand();c.CommandText="SELECT job_id,status FROM jobs WHERE status IN ('rendering','ready_to_submit','submitting')";
        // Ids are collected and the reader is closed before any transitions run, because each
        // transition opens its own connection and writes to the same table.
        var items=new List<(string Id,string Status)>();
        using(var r=await c.ExecuteReaderAsync(cancellationToken))
        {
            while(await r.ReadAsync(cancellationToken))items.Add((r.GetString(0),r.GetString(1)));
        }
        foreach(var item in items)
        {
            if(item.Status=="submitting")await TransitionAsync(item.Id,"unknown_submission","service_restarted_during_submission",cancellationToken);
            else
            {
                await TransitionAsync(item.Id,"retryable_failure","service_restarted_before_submission",cancellationToken);
                await TransitionAsync(item.Id,"queued","safe_restart_requeue",cancellationToken);
            }
        }
    }

    /// <summary>
    /// Builds an anonymous status object from live counts, the service_state markers and the
    /// pending usage count, plus whatever runtime details the caller passes through unchanged.
    /// </summary>
    public async Task<object> StatusAsync(DateTimeOffset startedAt,string version,string commit,string printMode,string? configuredPrinter,string templateId,CancellationToken cancellationToken=default,object? runtime=null,string? instanceId=null,object? authorization=null,object? templateSync=null,object? templateRouting=null,object? helperUpdate=null,object? readiness=null)
    {
        using var connection=await OpenAsync(cancellationToken);
        var counts=new Dictionary<string,long>(StringComparer.Ordinal);
        var countsByMode=new Dictionary<string,long>(StringComparer.Ordinal);
        {
            var c=connection.CreateCommand();
            c.CommandText="SELECT status,print_mode,COUNT(*) FROM jobs GROUP BY status,print_mode";
            using var r=await c.ExecuteReaderAsync(cancellationToken);
            while(await r.ReadAsync(cancellationToken)){
                var status=r.GetString(0);
                var mode=r.GetString(1);
                var count=r.GetInt64(2);
                // Counts are merged across modes, while countsByMode keeps them apart. For
                // example, 2 fake and 3 physical queued jobs give counts["queued"] = 5,
                // countsByMode["fake:queued"] = 2 and countsByMode["physical:queued"] = 3.
                counts[status]=counts.GetValueOrDefault(status)+count;
                countsByMode[$"{mode}:{status}"]=count;
            }
        }
        var state=new Dictionary<string,string>();
        {var c=connection.CreateCommand();c.CommandText="SELECT key,value FROM service_state";using var r=await c.ExecuteReaderAsync(cancellationToken);while(await r.ReadAsync(cancellationToken))state[r.GetString(0)]=r.GetString(1);}
        var usageCommand=connection.CreateCommand();usageCommand.CommandText="SELECT COUNT(*) FROM usage_outbox WHERE status='pending'";
        var pending=(long)(await usageCommand.ExecuteScalarAsync(cancellationToken)??0L);

        return new
        {
            serviceVersion = version,
            commit,
            instanceId,
            printMode,
            uptimeSeconds = (long)(_time.GetUtcNow() - startedAt).TotalSeconds,
            health = "ready",
            queuedCount = countsByMode.GetValueOrDefault($"{printMode}:queued"),
            countsByState = counts,
            countsByModeState = countsByMode,
            lastAcceptedEvent = state.GetValueOrDefault("last_accepted_event"),
            lastRejectedEvent = state.GetValueOrDefault("last_rejected_event"),
            lastSubmission = state.GetValueOrDefault("last_submission"),
            lastError = state.GetValueOrDefault("last_error"),
            configuredPrinter = configuredPrinter ?? (runtime is null?"development-printer":null),
            templateId = printMode=="physical"?templateId:printMode=="unconfigured"?null:"development-by-event-type",
            usageOutbox = new { pending },
            runtime,
            readiness,
            authorization,
            templateSync,
            templateRouting,
            helperUpdate
        };
    }

    /// <summary>
    /// Only a rejection code and a time are kept, and each call overwrites the previous
    /// last_rejected_event value.
    /// </summary>
    public async Task RecordRejectionAsync(string code,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        await SetStateAsync(connection,transaction,"last_rejected_event",$"{code}|{_time.GetUtcNow():O}",cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task<long> CountAsync(CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var c=connection.CreateCommand();c.CommandText="SELECT COUNT(*) FROM jobs";
        return (long)(await c.ExecuteScalarAsync(cancellationToken)??0L);
    }

    /// <summary>
    /// Returns the oldest pending usage records first, at most 100, so callers can send them in the
    /// order they were printed.
    /// </summary>
    public async Task<IReadOnlyList<UsageOutboxEvent>> PendingUsageAsync(int limit=20,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var c=connection.CreateCommand();
        c.CommandText="""
SELECT usage_event_id,event_id,operation_id,source,print_type,printed_at,quantity,attempt_count
FROM usage_outbox WHERE status='pending' ORDER BY printed_at LIMIT $limit
""";
        Add(c,"$limit",Math.Clamp(limit,1,100));
        var result=new List<UsageOutboxEvent>();
        using var reader=await c.ExecuteReaderAsync(cancellationToken);
        while(await reader.ReadAsync(cancellationToken))
            result.Add(new(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), reader.GetString(5),
                reader.GetInt32(6), reader.GetInt32(7)
            ));
        return result;
    }

    /// <summary>
    /// The pending-status guard makes a repeat acknowledgement, or an unknown id, update no rows
    /// without raising an error.
    /// </summary>
    public async Task AcknowledgeUsageAsync(string usageEventId,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var c=connection.CreateCommand();
        c.CommandText="UPDATE usage_outbox SET status='acknowledged',acknowledged_at=$now,last_error=NULL WHERE usage_event_id=$id AND status='pending'";
        Add(c,"$now",_time.GetUtcNow().ToString("O"));
        Add(c,"$id",usageEventId);
        await c.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Records a failed delivery attempt but keeps the record pending, so PendingUsageAsync returns
    /// it again. The stored error is cut to 160 characters; for example, a 300-character message
    /// keeps its first 160.
    /// </summary>
    public async Task FailUsageAttemptAsync(string usageEventId,string safeError,CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var c=connection.CreateCommand();
        c.CommandText="UPDATE usage_outbox SET attempt_count=attempt_count+1,last_attempt_at=$now,last_error=$error WHERE usage_event_id=$id AND status='pending'";
        Add(c,"$now",_time.GetUtcNow().ToString("O"));
        Add(c,"$error",safeError[..Math.Min(160,safeError.Length)]);
        Add(c,"$id",usageEventId);
        await c.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns cache revisions still used by jobs that are not yet printed or permanently failed. A
    /// template whose snapshot fails to deserialize, is marked as a fallback, or has no revision is
    /// skipped, because template?.Fallback is null rather than false when the template is null.
    /// </summary>
    public async Task<ISet<string>> PinnedTemplateRevisionsAsync(CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);var c=connection.CreateCommand();
        c.CommandText="SELECT template_snapshot FROM jobs WHERE status NOT IN ('printed','permanent_failure') AND template_snapshot IS NOT NULL";
        var pinned=new HashSet<string>(StringComparer.Ordinal);using var r=await c.ExecuteReaderAsync(cancellationToken);
        while(await r.ReadAsync(cancellationToken))
        {
            var template=Deserialize<TemplateSnapshot>(r.GetString(0));
            if(template?.Fallback==false&&template.CacheRevision is not null)pinned.Add(template.CacheRevision);
        }
        return pinned;
    }

    /// <summary>
    /// Returns the 20 most recent transitions and the 20 most recent failure-like transitions,
    /// newest first by sequence. Error reasons are cut to 256 characters.
    /// </summary>
    public async Task<object> RecentDiagnosticsAsync(CancellationToken cancellationToken=default)
    {
        using var connection=await OpenAsync(cancellationToken);
        var transitions=new List<object>();
        {var c=connection.CreateCommand();c.CommandText="SELECT prior_state,next_state,occurred_at FROM job_state_events ORDER BY sequence DESC LIMIT 20";using var r=await c.ExecuteReaderAsync(cancellationToken);while(await r.ReadAsync(cancellationToken))transitions.Add(new{priorState=r.IsDBNull(0)?null:r.GetString(0),nextState=r.GetString(1),occurredAt=r.GetString(2)});}
        var errors=new List<object>();
        {var c=connection.CreateCommand();c.CommandText="SELECT next_state,occurred_at,reason FROM job_state_events WHERE next_state IN ('retryable_failure','permanent_failure','unknown_submission') ORDER BY sequence DESC LIMIT 20";using var r=await c.ExecuteReaderAsync(cancellationToken);while(await r.ReadAsync(cancellationToken))errors.Add(new{state=r.GetString(0),occurredAt=r.GetString(1),message=r.IsDBNull(2)?null:r.GetString(2)[..Math.Min(256,r.GetString(2).Length)]});}
        return new{transitions,errors};
    }

    /// <summary>
    /// Columns are located by name, not position, so SELECT * still maps correctly after the
    /// migration loop appends columns. Nullable columns go through the helpers below, which return
    /// null for SQL NULL.
    /// </summary>
    private static JobRecord Read(SqliteDataReader r)
    {
        var id=r.GetString(r.GetOrdinal("job_id"));
        var eventId=r.GetString(r.GetOrdinal("event_id"));
        var eventType=r.GetString(r.GetOrdinal("event_type"));
        var show=GetString(r,"show_id");
        var eventNumber=GetLong(r,"event_number");
        var title=GetString(r,"item_title");
        var buyer=GetString(r,"buyer_username");
        // A null or unparseable price string yields a null price rather than an exception.
        decimal? price=decimal.TryParse(GetString(r,"price"),NumberStyles.Number,CultureInfo.InvariantCulture,out var p)?p:null;
        var currency=GetString(r,"currency");
        var quantity=GetLong(r,"quantity");
        return new(
            id, eventId, eventType, show, eventNumber, title, buyer, price, currency, quantity,
            r.GetString(r.GetOrdinal("received_at")), r.GetString(r.GetOrdinal("status")),
            r.GetInt32(r.GetOrdinal("attempt_count")), GetString(r,"last_error"),
            r.GetString(r.GetOrdinal("template_id")), r.GetString(r.GetOrdinal("template_version")),
            r.GetString(r.GetOrdinal("template_checksum")), r.GetString(r.GetOrdinal("printer_id")),
            r.GetString(r.GetOrdinal("printer_queue")), r.GetString(r.GetOrdinal("purpose")),
            r.GetString(r.GetOrdinal("event_snapshot")), r.GetString(r.GetOrdinal("fingerprint")),r.GetString(r.GetOrdinal("print_mode")),
            Deserialize<TemplateSnapshot>(GetString(r,"template_snapshot")),
            Deserialize<PrinterSnapshot>(GetString(r,"printer_snapshot")),
            GetInt(r,"render_width_pixels"),GetInt(r,"render_height_pixels"),
            GetInt(r,"render_dpi"),GetString(r,"render_checksum")
            ,GetString(r,"windows_job_id"),GetString(r,"spool_submitted_at"),
            GetString(r,"spool_acknowledgement"),GetString(r,"last_spool_error")
        );
    }
    private static T? Deserialize<T>(string? json)=>json is null?default:JsonSerializer.Deserialize<T>(json,JsonDefaults.Options);
    /// <summary>
    /// The template role is checked first, so role "auction" wins even over a giveaway event type.
    /// The event type is used only when the role is null or not recognized, and if neither matches,
    /// the result is "giveaway".
    /// </summary>
    private static string UsagePrintType(string eventType,string? role)=>role switch
    {
        "auction" => "auction",
        "followers_giveaway" => "followers_giveaway",
        "buyers_giveaway" => "buyers_giveaway",
        _ when eventType=="auction_sale" => "auction",
        _ when eventType=="follower_giveaway" => "followers_giveaway",
        _ when eventType=="buyer_giveaway" => "buyers_giveaway",
        _ => "giveaway"
    };
    private static int? GetInt(SqliteDataReader r,string name){var o=r.GetOrdinal(name);return r.IsDBNull(o)?null:r.GetInt32(o);}
    private static string? GetString(SqliteDataReader r,string name){var o=r.GetOrdinal(name);return r.IsDBNull(o)?null:r.GetString(o);}
    private static long? GetLong(SqliteDataReader r,string name){var o=r.GetOrdinal(name);return r.IsDBNull(o)?null:r.GetInt64(o);}
    private static async Task<bool> HasColumnAsync(SqliteConnection connection,string name,CancellationToken cancellationToken)
    {
        // Column 1 of table_info's output is the column name, and the comparison is exact and
        // case-sensitive.
        var c=connection.CreateCommand();c.CommandText="PRAGMA table_info(jobs)";
        using var r=await c.ExecuteReaderAsync(cancellationToken);
        while(await r.ReadAsync(cancellationToken))if(r.GetString(1)==name)return true;
        return false;
    }
    /// <summary>
    /// Maps a null value to DBNull.Value so that nullable fields bind as SQL NULL.
    /// </summary>
    private static void Add(SqliteCommand command,string name,object? value)=>command.Parameters.AddWithValue(name,value??DBNull.Value);
    /// <summary>
    /// Runs inside the caller's transaction, so the history row commits or rolls back together with
    /// the state change it records. The sequence column is assigned by AUTOINCREMENT and gives the
    /// ordering used by RecentDiagnosticsAsync.
    /// </summary>
    private static async Task InsertTransitionAsync(SqliteConnection c,SqliteTransaction t,string job,string? prior,string next,int attempt,string? reason,string now,CancellationToken ct)
    {
        var cmd=c.CreateCommand();cmd.Transaction=t;
        cmd.CommandText="INSERT INTO job_state_events(job_id,prior_state,next_state,occurred_at,attempt_number,reason) VALUES($job,$prior,$next,$now,$attempt,$reason)";
        Add(cmd,"$job",job);Add(cmd,"$prior",prior);Add(cmd,"$next",next);Add(cmd,"$now",now);Add(cmd,"$attempt",attempt);Add(cmd,"$reason",reason);
        await cmd.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Upserts the key, so the latest write for a key replaces the earlier value. It runs within
    /// the caller's transaction.
    /// </summary>
    private static async Task SetStateAsync(SqliteConnection c,SqliteTransaction t,string key,string value,CancellationToken ct)
    {
        var cmd=c.CreateCommand();cmd.Transaction=t;
        cmd.CommandText="INSERT INTO service_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        Add(cmd,"$key",key);Add(cmd,"$value",value);
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
