/*
 * Tests how GamesStartupDiagnostics reads the service's error stream and turns a startup exception
 * into a GamesStartupFailure with a code, message key, display text and JSON, and how
 * GamesStartupJournal stores that failure as a record file. Draining picks out service phase
 * markers, helper exit reports, runtime failure lines and Python-style error signals. Stage is set
 * before Failure because the stage decides the code, the message key and some reason mappings.
 * Each test works in its own temporary state directory, deleted on Dispose.
 */
using System.Text.Json;
using TelriLin.Windows;
using Xunit;

namespace TelriLin.Tests;

public sealed class StartupDiagnosticsTests : IDisposable
{
    private readonly string _stateRoot = Directory.CreateTempSubdirectory("telrilin-tests-").FullName;

    public void Dispose() => Directory.Delete(_stateRoot, true);

    /// <summary>
    /// Builds diagnostics with no callbacks and drains the given lines synchronously, joined with
    /// bare newlines.
    /// </summary>
    private static GamesStartupDiagnostics Drained(params string[] lines)
    {
        var diagnostics = new GamesStartupDiagnostics();
        diagnostics.DrainAsync(new StringReader(string.Join("\n", lines))).GetAwaiter().GetResult();
        return diagnostics;
    }

    private static JsonElement Json(GamesStartupFailure failure) => JsonDocument.Parse(failure.Json).RootElement;

    [Fact]
    public async Task ServiceErrorStreamBecomesTheFailureThatTheJournalRecords()
    {
        // The journal's ServicePhase, HelperFailed and RuntimeFailed methods are attached as
        // callbacks, so what the drain sees also reaches the journal.
        var journal = new GamesStartupJournal(_stateRoot, 0, null);
        var diagnostics = new GamesStartupDiagnostics
        {
            ServiceProgress = journal.ServicePhase,
            HelperFailureObserved = journal.HelperFailed,
            RuntimeFailureObserved = journal.RuntimeFailed
        };
        diagnostics.Stage(GamesStartupStage.ServiceReady);
        journal.Stage(GamesStartupStage.ServiceReady);

        // CRLF endings are accepted. The second phase marker (Storage) becomes the service phase,
        // the helper line records an exit code of 1 for StorageWarmup, the two error lines become
        // signals, and the last line is a runtime failure.
        await diagnostics.DrainAsync(new StringReader(string.Join("\r\n",
            "TA-GAMES-SERVICE/1/Imports/Begin",
            "TA-GAMES-SERVICE/1/Storage/Begin",
            "TA-GAMES-HELPER/1/StorageWarmup/Exited/4242/1",
            "ModuleNotFoundError: No module named 'numpy.core'",
            "KeyError: 'secret'",
            "common_localize_operation_failed operation=Download error_code=localize_pipeline_storage")));
        // A TimeoutException at ServiceReady maps to reason Timeout; 3 appears as exit=3 in the
        // display.
        var failure = diagnostics.Failure(new TimeoutException(), 3);

        Assert.Equal("TA-GAMES-WINDOWS/ServiceReady", failure.Code);
        Assert.Equal("startup.serviceDetail", failure.MessageKey);
        // The display lists the code, the exception type with its HResult, the reason, the phase,
        // the exit value and then the signals reduced to their type, with the module name cut to
        // its top-level package and the KeyError's key left out.
        Assert.Equal(
            "TA-GAMES-WINDOWS/ServiceReady\nTimeoutException 0x80131505\nreason=Timeout\nservice_phase=Storage\nexit=3\nModuleNotFoundError: numpy\nKeyError",
            failure.Display);
        var json = Json(failure);
        Assert.Equal("Timeout", json.GetProperty("reason").GetString());
        Assert.True(json.GetProperty("stderrComplete").GetBoolean());
        Assert.Equal("StorageWarmup", json.GetProperty("helperFailures")[0].GetProperty("role").GetString());
        Assert.Equal(1, json.GetProperty("helperFailures")[0].GetProperty("exit_code").GetInt64());

        // The journal reports true and leaves exactly one record, whose JSON carries the stage,
        // the phase, the failure category and the helper and runtime failures fed in through the
        // callbacks.
        Assert.True(journal.Failure(failure));
        var record = JsonDocument.Parse(File.ReadAllBytes(
            Assert.Single(Directory.GetFiles(Path.Combine(_stateRoot, "startup-diagnostics-v1"))))).RootElement;
        Assert.Equal("telrilin-startup-record", record.GetProperty("schema").GetString());
        Assert.Equal(GamesHostContract.CurrentVersion, record.GetProperty("gameVersion").GetString());
        Assert.Equal("ServiceReady", record.GetProperty("stage").GetString());
        Assert.Equal("Storage", record.GetProperty("servicePhase").GetString());
        Assert.Equal("TA-GAMES-WINDOWS/ServiceReady", record.GetProperty("failure").GetProperty("category").GetString());
        Assert.Equal(1, record.GetProperty("helperFailures").GetArrayLength());
        Assert.Equal("localize_pipeline_storage", record.GetProperty("runtimeFailures")[0].GetProperty("code").GetString());
    }

    [Fact]
    public void ReasonReportedByTheServiceBeatsTheExceptionAndStaysThroughLaterPhases()
    {
        // Storage reports InsufficientMemory, Planner begins, and then a late Storage line
        // arrives. The service's reason beats the exception's Timeout, and the late line does not
        // move the phase back to Storage.
        var diagnostics = Drained(
            "TA-GAMES-SERVICE/1/Storage/InsufficientMemory",
            "TA-GAMES-SERVICE/1/Planner/Begin",
            "TA-GAMES-SERVICE/1/Storage/1");

        var failure = diagnostics.Failure(new TimeoutException(), null);

        Assert.Equal("InsufficientMemory", Json(failure).GetProperty("reason").GetString());
        Assert.Equal("Planner", Json(failure).GetProperty("servicePhase").GetString());
    }

    [Fact]
    public void ExceptionsMapToReasonsWithDerivedTypesFirst()
    {
        // Each case holds an exception, a stage, the expected reason and the expected type name.
        // Derived types are matched before their base, so FileNotFoundException maps to
        // DependencyMissing rather than IoFailure. OperationCanceledException and
        // InvalidOperationException map differently depending on the stage.
        var cases = new (Exception Error, GamesStartupStage Stage, string Reason, string Type)[]
        {
            (new GamesStartupException(GamesStartupReason.PrematureExit, "exit"), GamesStartupStage.ServiceReady, "PrematureExit", "GamesStartupException"),
            (new FileNotFoundException(), GamesStartupStage.ServiceFiles, "DependencyMissing", "FileNotFoundException"),
            (new UnauthorizedAccessException(), GamesStartupStage.ServiceFiles, "AccessDenied", "UnauthorizedAccessException"),
            (new BadImageFormatException(), GamesStartupStage.ServiceProcess, "DependencyIncompatible", "BadImageFormatException"),
            (new OperationCanceledException(), GamesStartupStage.ServiceReady, "Timeout", "OperationCanceledException"),
            (new OperationCanceledException(), GamesStartupStage.ServiceFiles, "UnexpectedFailure", "OperationCanceledException"),
            (new InvalidOperationException(), GamesStartupStage.ServiceHandshake, "ResponseRejected", "InvalidOperationException"),
            (new InvalidOperationException(), GamesStartupStage.WebView, "UnexpectedFailure", "InvalidOperationException"),
            (new JsonException(), GamesStartupStage.ServiceHealth, "ResponseRejected", "JsonException"),
            (new IOException(), GamesStartupStage.ServiceFiles, "IoFailure", "IOException"),
        };
        foreach (var (error, stage, reason, type) in cases)
        {
            var diagnostics = new GamesStartupDiagnostics();
            diagnostics.Stage(stage);
            var json = Json(diagnostics.Failure(error, null));
            Assert.Equal((reason, type), (json.GetProperty("reason").GetString(), json.GetProperty("type").GetString()));
        }
    }

    [Fact]
    public void SourceSdkRejectionKeepsOnlyAValidStatusAndAShapedCode()
    {
        var diagnostics = new GamesStartupDiagnostics();
        diagnostics.Stage(GamesStartupStage.WebView);

        // A 409 status and a lower-case snake_case code are kept in the display. A status of 700
        // and a code with a capital letter both become JSON null.
        var kept = diagnostics.Failure(new GamesSourceSdkRejection(409, """{"error":"quota_exceeded"}"""u8.ToArray()), null);
        var dropped = Json(diagnostics.Failure(new GamesSourceSdkRejection(700, """{"error":"Quota"}"""u8.ToArray()), null));

        Assert.Equal("startup.webViewDetail", kept.MessageKey);
        Assert.EndsWith("\nreason=ResponseRejected\nhttp_status=409\nservice_code=quota_exceeded", kept.Display);
        Assert.Equal(JsonValueKind.Null, dropped.GetProperty("httpStatus").ValueKind);
        Assert.Equal(JsonValueKind.Null, dropped.GetProperty("serviceCode").ValueKind);
    }

    [Fact]
    public void SignalsAndHelperFailuresKeepTheLatestEightAndSaySo()
    {
        // Nine rounds each add one signal and one helper exit line, with the round number as the
        // pid. Only the latest eight of each are kept, so the last signal is MemoryError, the
        // first helper failure kept is pid 2, and both truncated flags are set.
        var lines = Enumerable.Range(1, 9).SelectMany(index => new[]
        {
            index == 9 ? "MemoryError" : "ValueError: " + index,
            $"TA-GAMES-HELPER/1/NeuralPanel/Exited/{index}/2"
        });

        var json = Json(Drained(lines.ToArray()).Failure(new IOException(), null));

        Assert.Equal(8, json.GetProperty("signals").GetArrayLength());
        Assert.Equal("MemoryError", json.GetProperty("signals")[7].GetString());
        Assert.True(json.GetProperty("stderrTruncated").GetBoolean());
        Assert.Equal(8, json.GetProperty("helperFailures").GetArrayLength());
        Assert.Equal(2, json.GetProperty("helperFailures")[0].GetProperty("pid").GetInt64());
        Assert.True(json.GetProperty("helperFailuresTruncated").GetBoolean());
    }

    [Fact]
    public void HelperLinesOutsideTheirRulesAreIgnored()
    {
        // Only CommonAgent survives, even with exit code 0. The dropped lines are a StorageWarmup
        // exit of 0, a LaunchFailed report, a pid with a leading zero, and the Browser role.
        var json = Json(Drained(
            "TA-GAMES-HELPER/1/StorageWarmup/Exited/4242/0",
            "TA-GAMES-HELPER/1/StorageWarmup/LaunchFailed/4242/-",
            "TA-GAMES-HELPER/1/StorageWarmup/Exited/042/1",
            "TA-GAMES-HELPER/1/Browser/Exited/4242/1",
            "TA-GAMES-HELPER/1/CommonAgent/Exited/4242/0").Failure(new IOException(), null));

        Assert.Equal("CommonAgent", Assert.Single(json.GetProperty("helperFailures").EnumerateArray()).GetProperty("role").GetString());
    }

    [Fact]
    public void JournalKeepsAtMostThirtyTwoRecordsByRemovingTheOldest()
    {
        var directory = Path.Combine(_stateRoot, "startup-diagnostics-v1");
        Directory.CreateDirectory(directory);
        // Fills the folder with MaximumRecords attempt files whose write times rise from 100
        // minutes ago, so records[0] is the oldest.
        var records = Enumerable.Range(0, GamesStartupJournal.MaximumRecords)
            .Select(index => Path.Combine(directory, "attempt-" + Guid.NewGuid().ToString("N") + ".json"))
            .ToArray();
        for (var index = 0; index < records.Length; index++)
        {
            File.WriteAllText(records[index], "{}");
            File.SetLastWriteTimeUtc(records[index], DateTime.UtcNow.AddMinutes(index - 100));
        }
        // This name also matches attempt-*.json but is not pruned, which is why MaximumRecords + 1
        // files remain: 32 GUID records plus this one.
        File.WriteAllText(Path.Combine(directory, "attempt-notes.json"), "{}");

        // Entering a stage writes a new record and prunes the folder, removing only records[0].
        new GamesStartupJournal(_stateRoot, 1, 1234).Stage(GamesStartupStage.ServiceFiles);

        var remaining = Directory.GetFiles(directory, "attempt-*.json");
        Assert.Equal(GamesStartupJournal.MaximumRecords + 1, remaining.Length);
        Assert.DoesNotContain(records[0], remaining);
        Assert.Contains(records[1], remaining);
    }
}
