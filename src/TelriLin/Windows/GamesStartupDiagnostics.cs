/*
 * Collects and records why a game host's startup failed. GamesStartupDiagnostics reads a child
 * service's stderr line by line under one lock. It picks out helper failure records, service phase
 * records, runtime failures and a fixed set of error-type lines, keeping bounded queues of them
 * and passing each parsed event to optional callbacks. When startup fails, its Failure method
 * turns the exception and this captured state into a reason, a readable detail text and a JSON
 * diagnostic. GamesStartupJournal keeps one small JSON record per attempt in a shared directory
 * and rewrites that record after every change, under a named system mutex that also caps the
 * directory at 32 records.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelriLin.Windows
{
	/// <summary>
	/// Carries a reason chosen by the thrower; Failure reports it as GamesStartupException rather
	/// than IOException because that test comes first.
	/// </summary>
	internal sealed class GamesStartupException : IOException
	{
		internal GamesStartupReason Reason { get; }

		internal GamesStartupException(GamesStartupReason reason, string message) : base(message)
		{
			Reason = reason;
		}
	}

	internal sealed class GamesSourceSdkRejection : Exception
	{
		internal int? HttpStatus { get; }
		internal string? ServiceCode { get; }

		internal GamesSourceSdkRejection(int status, ReadOnlyMemory<byte> response) : base("Source SDK response rejected")
		{
			// Only statuses from 100 to 599 are kept, so 0 or 700 leave HttpStatus null.
			HttpStatus = status is >= 100 and <= 599 ? status : null;
			// Bodies shorter than 2 bytes or longer than 16 KiB are not inspected, and ServiceCode
			// stays null.
			if (response.Length is < 2 or > 16 * 1024) return;
			try
			{
				using JsonDocument document = JsonDocument.Parse(response);
				// ServiceCode is set only from a root object's string "error" of 3 to 128
				// lowercase ASCII letters, digits or underscores: {"error":"quota_exceeded"} gives
				// "quota_exceeded", while {"error":"Bad"} gives null, and malformed JSON is
				// ignored.
				if (document.RootElement.ValueKind == JsonValueKind.Object
					&& document.RootElement.TryGetProperty("error", out JsonElement error)
					&& error.ValueKind == JsonValueKind.String
					&& error.GetString() is { Length: >= 3 and <= 128 } code
					&& code.All(static character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '_')) ServiceCode = code;
			}
			catch (JsonException) { }
		}
	}

	/// <summary>
	/// One validated helper failure record; the JsonPropertyName attributes give it snake_case keys
	/// when serialized into the diagnostic and the journal.
	/// </summary>
	internal sealed class GamesNativeHelperFailure
	{
		[JsonPropertyName("role")] public string Role { get; }
		[JsonPropertyName("outcome")] public string Outcome { get; }
		[JsonPropertyName("pid")] public uint? Pid { get; }
		[JsonPropertyName("exit_code")] public long? ExitCode { get; }

		private GamesNativeHelperFailure(string role, string outcome, uint? pid, long? exitCode)
		{
			Role = role;
			Outcome = outcome;
			Pid = pid;
			ExitCode = exitCode;
		}

		/// <summary>
		/// Expects exactly six slash-separated fields: tag, version "1", role, outcome, pid and
		/// exit code, where "-" marks an absent value. For example
		/// "TA-GAMES-HELPER/1/StorageSignature/Exited/4120/-1073741819" yields pid 4120 and exit
		/// code -1073741819, and anything that does not match gives null.
		/// </summary>
		internal static GamesNativeHelperFailure? Parse(string[] fields)
		{
			if (fields.Length != 6
				|| fields[0] != "TA-GAMES-HELPER"
				|| fields[1] != "1"
				|| fields[2] is not "StoragePublicKey" and not "StorageSignature" and not "StorageWarmup" and not "CommonPublicKey" and not "CommonSignature" and not "TransportPublicKey" and not "TransportSharedSecret" and not "NeuralPanel" and not "CommonAgent" and not "Unknown"
				|| fields[3] is not "LaunchFailed" and not "Exited" and not "Cancelled" and not "IoFailure" and not "ResponseRejected" and not "ReadTimedOut") return null;
			uint? pid = null;
			long? exitCode = null;
			if (fields[4] != "-")
			{
				// The pid must be canonical decimal: NumberStyles.None rejects "+5", the
				// round-trip comparison rejects "042", and 0 is refused.
				if (!uint.TryParse(fields[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out uint value) || value == 0 || value.ToString(System.Globalization.CultureInfo.InvariantCulture) != fields[4]) return null;
				pid = value;
			}
			if (fields[5] != "-")
			{
				// The range from int.MinValue to uint.MaxValue accepts a 32-bit exit code written
				// either signed or unsigned. The round-trip check rejects "+1", "007" and "-0".
				if (!long.TryParse(fields[5], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out long value)
					|| value is < int.MinValue or > uint.MaxValue || value.ToString(System.Globalization.CultureInfo.InvariantCulture) != fields[5]) return null;
				exitCode = value;
			}
			// LaunchFailed must carry neither number, and Exited must carry both with a nonzero
			// exit code unless the role is CommonAgent; the other outcomes accept any combination.
			if ((fields[3] == "LaunchFailed" && (pid != null || exitCode != null)) || (fields[3] == "Exited" && (pid == null || exitCode == null || (exitCode is 0 && fields[2] != "CommonAgent")))) return null;
			return new GamesNativeHelperFailure(fields[2], fields[3], pid, exitCode);
		}
	}

	internal sealed class GamesStartupDiagnostics
	{
		/// <summary>
		/// A line longer than this is discarded whole, not cut short.
		/// </summary>
		private const int MaximumLineCharacters = 512;
		private const int MaximumSignals = 8;
		internal const int MaximumHelperFailures = 8;
		/// <summary>
		/// Guards every mutable field, since DrainAsync runs alongside Stage and Failure.
		/// </summary>
		private readonly object _gate = new();
		private readonly StringBuilder _line = new(MaximumLineCharacters);
		private readonly Queue<string> _signals = new();
		private readonly Queue<GamesNativeHelperFailure> _helperFailures = new();
		private bool _helperFailuresTruncated;
		internal Action<string>? ServiceProgress { get; set; }
		internal Action<GamesNativeHelperFailure>? HelperFailureObserved { get; set; }
		internal Action<GamesRuntimeFailure>? RuntimeFailureObserved { get; set; }
		private GamesStartupStage _stage;
		private string? _servicePhase;
		private GamesStartupReason? _serviceReason;
		private bool _lineTruncated;
		private bool _stderrTruncated;
		private bool _stderrComplete;
		/// <summary>
		/// Counts every character read, line breaks included, and stops at long.MaxValue.
		/// </summary>
		private long _charactersObserved;

		internal void Stage(GamesStartupStage stage)
		{
			lock (_gate) _stage = stage;
		}

		/// <summary>
		/// Reads with CancellationToken.None, so it returns only when the reader reaches end of
		/// stream or throws.
		/// </summary>
		internal async Task DrainAsync(TextReader reader)
		{
			// The rented array may be longer than 1024, and all of it is used as the read buffer.
			char[] buffer = ArrayPool<char>.Shared.Rent(1024);
			try
			{
				while (await reader.ReadAsync(buffer.AsMemory(), CancellationToken.None).ConfigureAwait(false) is var read and > 0)
				{
					lock (_gate)
						for (int index = 0; index < read; index++)
						{
							// CR and LF each end a line, so CRLF also completes an empty line,
							// which matches none of the formats.
							if (buffer[index] is '\n' or '\r') CompleteLine();
							else if (_line.Length == MaximumLineCharacters) _lineTruncated = true;
							else _line.Append(buffer[index]);
							_charactersObserved = _charactersObserved == long.MaxValue ? long.MaxValue : _charactersObserved + 1;
						}
				}
				// Flushes a final line without a terminator. _stderrComplete becomes true only
				// when reading ended normally, not when it threw.
				lock (_gate) { CompleteLine(); _stderrComplete = true; }
			}
			finally { ArrayPool<char>.Shared.Return(buffer); }
		}

		/// <summary>
		/// Runs under _gate and tests each complete line against every format independently. The
		/// callbacks are invoked while the lock is held, so a handler that waits on another thread
		/// using this object would block.
		/// </summary>
		private void CompleteLine()
		{
			if (!_lineTruncated)
			{
				string captured = _line.ToString().Trim();
				GamesRuntimeFailure? runtimeFailure = GamesRuntimeFailure.Parse(captured);
				if (runtimeFailure is not null) RuntimeFailureObserved?.Invoke(runtimeFailure);
				// StringSplitOptions.None keeps empty fields, so the field counts checked later
				// are exact.
				string[] fields = captured.Split('/', StringSplitOptions.None);
				GamesNativeHelperFailure? helperFailure = GamesNativeHelperFailure.Parse(fields);
				if (helperFailure is not null)
				{
					// Keeps the newest eight, dropping the oldest and remembering that records
					// were lost.
					if (_helperFailures.Count == MaximumHelperFailures)
					{
						_helperFailures.Dequeue();
						_helperFailuresTruncated = true;
					}
					_helperFailures.Enqueue(helperFailure);
					HelperFailureObserved?.Invoke(helperFailure);
				}
				// "TA-GAMES-SERVICE/1/Storage/Begin" sets only the phase, while
				// ".../Storage/IoFailure" also sets _serviceReason. A later Begin never clears
				// that reason, and it overrides the exception-based reason in Failure.
				if (fields.Length == 4 && fields[0] == "TA-GAMES-SERVICE" && fields[1] == "1" && ServicePhases.Contains(fields[2]) && (fields[3] == "Begin" || Enum.GetNames<GamesStartupReason>().Contains(fields[3])))
				{
					_servicePhase = fields[2];
					if (fields[3] != "Begin") _serviceReason = Enum.Parse<GamesStartupReason>(fields[3]);
					ServiceProgress?.Invoke(_servicePhase);
				}
				// The type is the text before the first colon, or the whole line: "ValueError:
				// bad" gives "ValueError".
				int separator = captured.IndexOf(':');
				string type = separator < 0 ? captured : captured[..separator];
				if (PythonErrors.Contains(type))
				{
					string signal = type;
					// "ModuleNotFoundError: No module named 'numpy.core'" yields the signal
					// "ModuleNotFoundError: numpy". Modules not in PublicModules, or a missing
					// closing quote (module ""), yield "[redacted]".
					if (captured.StartsWith("ModuleNotFoundError: No module named '", StringComparison.Ordinal))
					{
						int terminator = captured.IndexOf('\'', "ModuleNotFoundError: No module named '".Length);
						string module = terminator < 0 ? "" : captured["ModuleNotFoundError: No module named '".Length..terminator].Split('.', 2)[0];
						signal += ": " + (PublicModules.Contains(module) ? module : "[redacted]");
					}
					// Like the helper queue, only the last eight signals survive, and
					// _stderrTruncated records a drop.
					if (_signals.Count == MaximumSignals)
					{
						_signals.Dequeue();
						_stderrTruncated = true;
					}
					_signals.Enqueue(signal);
				}
			}
			// Reset happens for every line, kept or discarded.
			_line.Clear();
			_lineTruncated = false;
		}

		private static readonly HashSet<string> PythonErrors = new(StringComparer.Ordinal)
		{
			"ModuleNotFoundError", "ImportError", "OSError", "PermissionError", "FileNotFoundError", "ValueError", "TypeError", "RuntimeError", "MemoryError", "AttributeError", "KeyError", "TimeoutError", "SyntaxError"
		};

		private static readonly HashSet<string> PublicModules = new(StringComparer.Ordinal)
		{
			"cryptography", "lz4", "zstandard", "numpy", "psutil", "pydantic", "fastapi",
			"starlette", "uvicorn", "aiohttp",
			"msgpack", "sqlite3", "ssl", "_ssl",
			"telrilin_sidecar", "telrilin_local",
			"telrilin_product_service", "telrilin_product_identity",
			"telrilin_automation_consent", "telrilin_retirement_custody"
		};

		/// <summary>
		/// Also used by GamesStartupJournal.ServicePhase to ignore unknown phase names.
		/// </summary>
		internal static readonly HashSet<string> ServicePhases = new(StringComparer.Ordinal)
		{
			"Imports", "Arguments", "Session", "StateCustody", "ProductConfiguration", "Listener", "License", "ComputeIdentity", "ComputeAuthorization", "Storage", "Planner", "ModAuthority", "LocalizeJournal", "LocalizeRuntime", "LocalState", "Neural", "Server", "CommonMembership", "LocalizeUpgrades", "ModMonitor", "Ready"
		};

		/// <summary>
		/// Builds the whole result inside the lock so the captured state cannot change midway.
		/// </summary>
		internal GamesStartupFailure Failure(Exception error, int? serviceExitCode)
		{
			lock (_gate)
			{
				// Subtypes are tested before their bases; FileNotFoundException and
				// GamesStartupException both derive from IOException. As a result, only names from
				// this list are reported, never the exception's real type name.
				string type = error is GamesSourceSdkRejection ? nameof(GamesSourceSdkRejection)
					: error is GamesStartupException ? nameof(GamesStartupException)
					: error is FileNotFoundException ? nameof(FileNotFoundException)
					: error is DirectoryNotFoundException ? nameof(DirectoryNotFoundException)
					: error is UnauthorizedAccessException ? nameof(UnauthorizedAccessException)
					: error is DllNotFoundException ? nameof(DllNotFoundException)
					: error is BadImageFormatException ? nameof(BadImageFormatException)
					: error is TimeoutException ? nameof(TimeoutException)
					: error is OutOfMemoryException ? nameof(OutOfMemoryException)
					: error is Win32Exception ? nameof(Win32Exception)
					: error is JsonException ? nameof(JsonException)
					: error is InvalidDataException ? nameof(InvalidDataException)
					: error is IOException ? nameof(IOException)
					: error is ObjectDisposedException ? nameof(ObjectDisposedException)
					: error is InvalidOperationException ? nameof(InvalidOperationException)
					: error is KeyNotFoundException ? nameof(KeyNotFoundException)
					: error is FormatException ? nameof(FormatException)
					: error is OverflowException ? nameof(OverflowException)
					: error is OperationCanceledException ? nameof(OperationCanceledException)
					: error is ArgumentException ? nameof(ArgumentException)
					: error is NotSupportedException ? nameof(NotSupportedException)
					: error is NullReferenceException ? nameof(NullReferenceException)
					: error is TypeInitializationException ? nameof(TypeInitializationException)
					: error is AggregateException ? nameof(AggregateException)
					: nameof(Exception);
				// The category is the stage captured last by Stage, or the enum default if Stage
				// was never called.
				string category = "TA-GAMES-WINDOWS/" + _stage;
				string detailKey = _stage == GamesStartupStage.WebView
					? "startup.webViewDetail"
					: _stage == GamesStartupStage.WebViewRuntime
					? "startup.webViewRuntimeDetail"
					: "startup.serviceDetail";
				string[] signals = _signals.ToArray();
				// A service-reported reason wins; otherwise the exception decides. An
				// OperationCanceledException maps to Timeout only at ServiceReady or Ready and
				// otherwise falls through to UnexpectedFailure. FormatException and its group map
				// to ResponseRejected only during ServiceHandshake; elsewhere they also fall
				// through to UnexpectedFailure.
				GamesStartupReason reason = _serviceReason ?? (error is GamesSourceSdkRejection ? GamesStartupReason.ResponseRejected
					: error is GamesStartupException known ? known.Reason
					: error is UnauthorizedAccessException ? GamesStartupReason.AccessDenied
					: error is FileNotFoundException or DllNotFoundException ? GamesStartupReason.DependencyMissing
					: error is BadImageFormatException ? GamesStartupReason.DependencyIncompatible
					: error is TimeoutException ? GamesStartupReason.Timeout
					: error is OperationCanceledException && _stage is GamesStartupStage.ServiceReady or GamesStartupStage.Ready ? GamesStartupReason.Timeout
					: error is OutOfMemoryException ? GamesStartupReason.InsufficientMemory
					: error is JsonException || error is InvalidDataException ? GamesStartupReason.ResponseRejected
					: (error is InvalidOperationException || error is KeyNotFoundException || error is FormatException || error is OverflowException) && _stage == GamesStartupStage.ServiceHandshake ? GamesStartupReason.ResponseRejected
					: error is IOException ? GamesStartupReason.IoFailure
					: GamesStartupReason.UnexpectedFailure);
				// HResult is shown as unsigned eight-digit hex, so -2147024891 becomes
				// "0x80070005".
				string code = "0x" + ((uint)error.HResult).ToString("X8");
				// The detail text has one fact per line and adds the optional lines only when
				// their values exist.
				string detail = category + "\n" + type + " " + code;
				detail += "\nreason=" + reason;
				if (error is GamesSourceSdkRejection rejection && rejection.HttpStatus is int status) detail += "\nhttp_status=" + status;
				if (error is GamesSourceSdkRejection rejectedService && rejectedService.ServiceCode is string serviceCode) detail += "\nservice_code=" + serviceCode;
				if (_servicePhase is not null) detail += "\nservice_phase=" + _servicePhase;
				if (serviceExitCode is int exit) detail += "\nexit=" + exit;
				if (signals.Length > 0) detail += "\n" + string.Join("\n", signals);
				// The anonymous type's member names become the JSON keys, while the nested helper
				// failures use their own snake_case names.
				string diagnostic = JsonSerializer.Serialize(new
				{
					schema = "telrilin-startup-diagnostic",
					version = 3,
					category,
					reason = reason.ToString(),
					servicePhase = _servicePhase,
					type,
					httpStatus = (error as GamesSourceSdkRejection)?.HttpStatus,
					serviceCode = (error as GamesSourceSdkRejection)?.ServiceCode,
					hresult = code,
					serviceExitCode,
					charactersObserved = _charactersObserved,
					stderrTruncated = _stderrTruncated,
					stderrComplete = _stderrComplete,
					signals,
					helperFailures = _helperFailures.ToArray(),
					helperFailuresTruncated = _helperFailuresTruncated
				});
				return new GamesStartupFailure(category, detailKey, detail, diagnostic);
			}
		}
	}

	internal sealed class GamesStartupJournal
	{
		internal const int MaximumRecords = 32;
		private readonly string _root;
		private readonly string _path;
		private readonly string _mutexName;
		private readonly object _gate = new();
		/// <summary>
		/// Round-trip ISO 8601 text in UTC, taken once when the journal is created.
		/// </summary>
		private readonly string _started = DateTimeOffset.UtcNow.ToString("O");
		private readonly long _processStart;
		private readonly int _attempt;
		private readonly int? _restartParent;
		private readonly bool _isolated;
		private GamesStartupStage _stage;
		private string? _servicePhase;
		private int? _servicePid;
		private long? _serviceStart;
		private JsonElement? _failure;
		private bool _helperFailuresTruncated;
		private readonly Queue<GamesNativeHelperFailure> _helperFailures = new();
		private readonly Queue<object> _runtimeFailures = new();
		private object? _lastDependencyHash;
		private object? _lastDependencyReuse;
		private object? _lastMemberVerification;
		private ulong _dependencyHashEvents;
		private ulong _dependencyReuseEvents;
		private ulong _memberVerificationEvents;

		internal GamesStartupJournal(string stateDirectory, int attempt, int? restartParent, bool isolated = false)
		{
			_root = Path.Combine(stateDirectory, "startup-diagnostics-v1");
			// Each journal instance gets a random file name, so an attempt only ever rewrites its
			// own record.
			_path = Path.Combine(_root, "attempt-" + Guid.NewGuid().ToString("N") + ".json");
			// Every process resolving the same full root path gets the same mutex name, built from
			// the first 32 hex characters of the path's SHA-256.
			_mutexName = "SyriVio.Games.Startup." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(_root))))[..MaximumRecords];
			_attempt = attempt;
			_restartParent = restartParent;
			_isolated = isolated;
			using Process process = Process.GetCurrentProcess();
			_processStart = process.StartTime.ToUniversalTime().Ticks;
		}

		internal void Stage(GamesStartupStage stage)
		{
			lock (_gate)
			{
				_stage = stage;
				Save();
			}
		}

		internal void ServicePhase(string phase)
		{
			if (!GamesStartupDiagnostics.ServicePhases.Contains(phase)) return;
			lock (_gate)
			{
				_servicePhase = phase;
				Save();
			}
		}

		/// <summary>
		/// If StartTime throws because the process is gone or inaccessible, the pid is still saved
		/// and _serviceStart keeps its earlier value.
		/// </summary>
		internal void ServiceStarted(Process process)
		{
			lock (_gate)
			{
				_servicePid = process.Id;
				try { _serviceStart = process.StartTime.ToUniversalTime().Ticks; }
				catch (Exception exception) when (exception is InvalidOperationException or Win32Exception) { }
				Save();
			}
		}

		/// <summary>
		/// Clones the root element so it outlives the disposed document. Invalid JSON throws out of
		/// this method, and the return value reports whether the record was written.
		/// </summary>
		internal bool Failure(GamesStartupFailure failure)
		{
			lock (_gate)
			{
				using JsonDocument document = JsonDocument.Parse(failure.Json);
				_failure = document.RootElement.Clone();
				return Save();
			}
		}

		/// <summary>
		/// Uses the same eight-entry bound and truncation flag as GamesStartupDiagnostics.
		/// </summary>
		internal void HelperFailed(GamesNativeHelperFailure failure)
		{
			lock (_gate)
			{
				if (_helperFailures.Count == GamesStartupDiagnostics.MaximumHelperFailures)
				{
					_helperFailures.Dequeue();
					_helperFailuresTruncated = true;
				}
				_helperFailures.Enqueue(failure);
				Save();
			}
		}

		internal void RuntimeFailed(GamesRuntimeFailure failure)
		{
			lock (_gate)
			{
				// Custody events keep only the latest summary per known code plus a counter that
				// stops at 9007199254740991 (2^53−1). Any other code of this stage is still saved
				// but changes nothing.
				if (failure.Stage == "common-dependency-custody")
				{
					var summary = new { observedAt = DateTimeOffset.UtcNow.ToString("O"), measurements = failure.Measurements };
					if (failure.Code == "full-hash") { _lastDependencyHash = summary; if (_dependencyHashEvents < 9007199254740991) _dependencyHashEvents++; }
					if (failure.Code == "held-files") { _lastDependencyReuse = summary; if (_dependencyReuseEvents < 9007199254740991) _dependencyReuseEvents++; }
					if (failure.Code == "verified-members") { _lastMemberVerification = summary; if (_memberVerificationEvents < 9007199254740991) _memberVerificationEvents++; }
					Save();
					return;
				}
				// Other runtime failures keep the newest eight, dropping the oldest without
				// setting a flag.
				if (_runtimeFailures.Count == GamesStartupDiagnostics.MaximumHelperFailures) _runtimeFailures.Dequeue();
				_runtimeFailures.Enqueue(new
				{
					observedAt = DateTimeOffset.UtcNow.ToString("O"),
					stage = failure.Stage,
					code = failure.Code,
					workerCode = failure.WorkerCode,
					workerStage = failure.WorkerStage,
					workerCategory = failure.WorkerCategory,
					measurements = failure.Measurements
				});
				Save();
			}
		}

		/// <summary>
		/// Returns false without writing if the mutex is not acquired within 200 ms, if more than
		/// 32 records exist, if the record exceeds 8192 bytes, or if one of the caught exceptions
		/// occurs. Callers other than Failure ignore this result.
		/// </summary>
		private bool Save()
		{
			bool acquired = false;
			Mutex? mutex = null;
			try
			{
				mutex = new Mutex(false, _mutexName);
				try { acquired = mutex.WaitOne(TimeSpan.FromMilliseconds(200)); }
				catch (AbandonedMutexException) { acquired = true; }
				if (!acquired) return false;
				SyriVio.Common.Windows.PrivateState.PrepareDirectory(_root, false);
				// Only names whose middle part is a 32-hex-digit "N" GUID count, and Take(33)
				// stops the listing as soon as the cap is known to be exceeded.
				string[] records = Directory.EnumerateFiles(_root, "attempt-*.json")
					.Where(static path => Guid.TryParseExact(Path.GetFileName(path)["attempt-".Length..^".json".Length], "N", out _))
					.Take(MaximumRecords + 1).ToArray();
				if (records.Length > MaximumRecords) return false;
				// A new attempt arriving when 32 records exist removes the one with the oldest
				// write time, which keeps the directory at 32 after this write.
				if (!records.Contains(_path) && records.Length == MaximumRecords) SyriVio.Common.Windows.PrivateState.Remove(records.OrderBy(File.GetLastWriteTimeUtc).First(), false);
				using Process process = Process.GetCurrentProcess();
				// Memory and handle counts are sampled again on every save, so the record shows
				// the process as of its last change.
				var record = new
				{
					schema = "telrilin-startup-record",
					version = 2,
					startedAt = _started,
					observedAt = DateTimeOffset.UtcNow.ToString("O"),
					gameVersion = GamesHostContract.CurrentVersion,
					gameBuild = GamesHostContract.CurrentBuild,
					mode = _isolated ? "headless_qa" : "gui",
					process = Environment.ProcessId,
					processStart = _processStart,
					restartParent = _restartParent,
					attempt = _attempt,
					stage = _stage.ToString(),
					servicePhase = _servicePhase,
					servicePid = _servicePid,
					serviceStart = _serviceStart,
					privateBytes = process.PrivateMemorySize64,
					workingSetBytes = process.WorkingSet64,
					handles = process.HandleCount,
					failure = _failure,
					helperFailures = _helperFailures.ToArray(),
					helperFailuresTruncated = _helperFailuresTruncated,
					runtimeFailures = _runtimeFailures.ToArray(),
					dependencyCustody = new { dependencyRehashEvents = _dependencyHashEvents, sharedReuseEvents = _dependencyReuseEvents, lastDependencyRehash = _lastDependencyHash, lastSharedReuse = _lastDependencyReuse, memberVerificationEvents = _memberVerificationEvents, lastMemberVerification = _lastMemberVerification }
				};
				byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(record);
				// An oversized record is not written, and the file keeps its previous content.
				if (bytes.Length > 8192) return false;
				// Blocks on the asynchronous atomic write while holding both _gate and the mutex.
				SyriVio.Common.Windows.PrivateState.WriteAtomicAsync(_path, bytes, true, false).GetAwaiter().GetResult();
				return true;
			}
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or InvalidOperationException) { return false; }
			finally { if (acquired) mutex.ReleaseMutex(); mutex?.Dispose(); }
		}
	}
}
