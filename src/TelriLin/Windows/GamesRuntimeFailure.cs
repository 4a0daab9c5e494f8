/*
 * Turns one space-separated diagnostic line into a structured failure record, or returns null when
 * the line is not one of the recognised shapes. Parse splits the line, picks a branch by the first
 * token and checks every other field against an exact allow-list or a strict decimal rule.
 * NumericObservation handles the fixed-column resource readings and AdmissionFailure handles the
 * admission denials, and both use AdmissionError for the error field. The static arrays and sets
 * are read-only lookup tables, so the class keeps no mutable state and calls may come in any
 * order. Each line shape fills the five text slots of the record in its own way, and only some
 * shapes attach a measurement dictionary.
 */
using System.Globalization;

namespace TelriLin.Windows;

/// <summary>
/// The slots are reused per line shape. Stage names the source family (for example
/// "common-resource"), or the public stage itself for worker and driver lines. Code, WorkerCode,
/// WorkerStage and WorkerCategory hold whichever checked values that shape has. Measurements is
/// null unless the line has numeric fields, and NumericObservation records a missing reading as a
/// null value rather than a missing key.
/// </summary>
internal sealed record GamesRuntimeFailure(
    string Stage,
    string Code,
    string? WorkerCode,
    string? WorkerStage,
    string? WorkerCategory,
    IReadOnlyDictionary<string, ulong?>? Measurements = null)
{
    /// <summary>
    /// Columns of a common_resource_pressure line, in the order they must follow the event token.
    /// Positions 3, 4 and 11 (physical_bytes, pagefile_bytes and held_vram_bytes) may carry -1 for
    /// an unavailable reading.
    /// </summary>
    private static readonly string[] PressureFields =
    [
        "observed_unix", "total_bytes", "available_bytes", "physical_bytes",
        "pagefile_bytes", "disk_bytes", "reserve_bytes", "control_bytes",
        "requested_ram_bytes", "held_ram_bytes", "held_cpu_threads",
        "held_vram_bytes"
    ];

    /// <summary>
    /// Columns of a common_resource_child line. Every column from index 2 on, which is all but
    /// custody_elapsed_ms and io_held_ram_bytes, may be -1.
    /// </summary>
    private static readonly string[] ChildFields =
    [
        "custody_elapsed_ms", "io_held_ram_bytes",
        "child_private_bytes", "child_working_bytes",
        "child_peak_private_bytes", "child_peak_working_bytes",
        "owner_private_bytes", "owner_working_bytes",
        "scope_peak_private_bytes", "scope_active_processes",
        "scope_total_processes"
    ];
    /// <summary>
    /// Columns of a resident host admission reading. Only physical_bytes and pagefile_bytes
    /// (indices 3 and 4) may be -1.
    /// </summary>
    private static readonly string[] ResidentHostFields =
    [
        "observed_unix", "total_bytes", "available_bytes", "physical_bytes", "pagefile_bytes",
        "disk_bytes", "reserve_bytes", "control_bytes", "requested_ram_bytes",
        "requested_cpu_threads", "budget_cpu_threads"
    ];
    /// <summary>
    /// Columns of a resident GPU reading. The three device totals from index 2 on may be -1, while
    /// host_observed_unix and requested_vram_bytes must be numbers.
    /// </summary>
    private static readonly string[] ResidentGpuFields =
    [
        "host_observed_unix", "requested_vram_bytes", "total_vram_bytes",
        "free_vram_bytes", "usable_vram_bytes"
    ];
    /// <summary>
    /// Columns of an admission capacity reading. Indices 6 to 8 (requested_gpu_present,
    /// requested_vram_bytes and available_vram_bytes) may be -1, and requested_gpu_present is
    /// further limited to 0 or 1.
    /// </summary>
    private static readonly string[] AdmissionCapacityFields =
    [
        "requested_cpu_threads", "available_cpu_threads", "requested_ram_bytes",
        "available_ram_bytes", "requested_gpu_count", "available_gpu_count",
        "requested_gpu_present", "requested_vram_bytes", "available_vram_bytes", "held_claim_count"
    ];
    /// <summary>
    /// Columns of an admission budget reading. held_cpu_threads and held_ram_bytes (indices 3 and
    /// 4) may be -1.
    /// </summary>
    private static readonly string[] AdmissionBudgetFields =
    [
        "budget_cpu_threads", "budget_ram_bytes", "budget_gpu_count",
        "held_cpu_threads", "held_ram_bytes", "held_claim_count"
    ];
    /// <summary>
    /// Accepted error_code values for the operation-failed, runtime-start and metadata-stage lines.
    /// A code outside this ordinal, case-sensitive set makes Parse return null for those lines, so
    /// an unknown code is never passed on.
    /// </summary>
    private static readonly HashSet<string> LocalizeOperationCodes = new(StringComparer.Ordinal)
    {
        "localize_product_service_disabled", "localize_product_service_invalid_arguments",
        "localize_product_service_too_large", "localize_product_service_invalid_json",
        "localize_product_service_noncanonical", "localize_product_service_invalid_schema",
        "localize_product_service_unknown_key", "localize_product_service_invalid_signature",
        "localize_product_service_invalid_binding", "localize_product_service_expired",
        "localize_product_service_revoked", "localize_product_service_replay",
        "localize_product_service_collision", "localize_product_service_already_open",
        "localize_product_service_unsafe_path", "localize_product_service_integrity",
        "localize_product_service_unsupported_platform",
        "localize_product_service_acquisition_unavailable",
        "localize_product_service_cleanup_failed", "localize_product_service_storage",
        "localize_product_service_internal",
        "localize_pipeline_too_large", "localize_pipeline_invalid_json",
        "localize_pipeline_noncanonical", "localize_pipeline_invalid_schema",
        "localize_pipeline_unknown_key", "localize_pipeline_invalid_signature",
        "localize_pipeline_invalid_binding", "localize_pipeline_invalid_dag",
        "localize_pipeline_expired", "localize_pipeline_revoked",
        "localize_pipeline_acquisition_unavailable", "localize_pipeline_unsafe_path",
        "localize_pipeline_integrity",
        "localize_pipeline_unapproved_class", "localize_pipeline_unapproved_driver",
        "localize_pipeline_semantic_authority_required", "localize_pipeline_capacity",
        "localize_pipeline_budget", "localize_pipeline_replay", "localize_pipeline_collision",
        "localize_pipeline_store_already_open", "localize_pipeline_driver_failure",
        "localize_pipeline_storage", "localize_pipeline_corrupt"
    };
    /// <summary>
    /// Worker codes a worker-failed line may report. A miss here does not reject the line, unlike
    /// the other lists: Parse keeps the line and sets WorkerCode to null, so the record carries
    /// only listed codes.
    /// </summary>
    private static readonly HashSet<string> WorkerCodes = new(StringComparer.Ordinal)
    {
        "games_compute_cuda_device_binding_invalid",
        "games_compute_cuda_mode_invalid",
        "games_compute_cuda_profile_binding_invalid",
        "games_isolation_launcher_arguments_invalid",
        "games_isolation_launcher_control_binding_invalid",
        "games_isolation_launcher_executable_binding_invalid",
        "games_isolation_launcher_file_changed",
        "games_isolation_launcher_file_unavailable",
        "games_isolation_launcher_file_unsafe",
        "games_isolation_launcher_location_invalid",
        "games_isolation_launcher_model_binding_invalid",
        "games_isolation_launcher_model_inventory_invalid",
        "games_isolation_launcher_model_manifest_invalid",
        "games_isolation_launcher_pack_changed",
        "games_isolation_launcher_pack_unsafe",
        "games_isolation_launcher_path_invalid",
        "games_isolation_launcher_platform_unsupported",
        "games_isolation_launcher_policy_binding_invalid",
        "games_isolation_launcher_policy_invalid",
        "games_isolation_launcher_profile_binding_invalid",
        "games_isolation_launcher_profile_invalid",
        "games_isolation_launcher_self_unavailable",
        "games_isolation_launcher_worker_failed",
        "games_isolation_launcher_windows_worker_create_failed",
        "games_isolation_pack_install_root_invalid",
        "games_isolation_worker_gate_buffers_invalid",
        "games_isolation_worker_ready_invalid",
        "games_localize_launcher_root_invalid",
        "games_localize_natural_cuda_required",
        "games_localize_natural_duration_budget_exceeded",
        "games_localize_natural_execution_failed",
        "games_localize_natural_memory_budget_exceeded",
        "games_localize_natural_memory_measurement_invalid",
        "games_localize_natural_metadata_invalid",
        "games_localize_natural_mode_invalid",
        "games_localize_natural_original_preparation_invalid",
        "games_localize_natural_runtime_roots_invalid",
        "games_localize_cuda_context_uuid_mismatch",
        "games_localize_cuda_measurement_invalid",
        "games_localize_cuda_measurement_unavailable",
        "games_localize_cuda_memory_budget_exceeded",
        "games_localize_cuda_memory_budget_unavailable",
        "games_localize_cuda_runtime_unavailable",
        "games_localize_cuda_single_device_required",
        "games_localize_cuda_thermal_pressure",
        "games_localize_cuda_uuid_mismatch",
        "games_localize_cuda_whole_device_required",
        "games_localize_natural_candidate_rejected",
        "games_localize_natural_gpu_memory_budget_exceeded",
        "games_localize_natural_original_text_runtime_missing",
        "games_localize_natural_output_budget_exceeded",
        "games_localize_natural_output_invalid",
        "games_localize_natural_request_invalid",
        "games_localize_natural_runtime_binding_invalid",
        "games_semantic_backend_natural_audible_crop",
        "games_semantic_backend_natural_bootstrap_dependency_missing",
        "games_semantic_backend_natural_bootstrap_invalid",
        "games_semantic_backend_natural_bootstrap_pool_failed",
        "games_semantic_backend_natural_bootstrap_probe_failed",
        "games_semantic_backend_natural_candidate_invalid",
        "games_semantic_backend_natural_codec_conversion_invalid",
        "games_semantic_backend_natural_compiled_code_invalid",
        "games_semantic_backend_natural_documents_missing",
        "games_semantic_backend_natural_generation_input_invalid",
        "games_semantic_backend_natural_model_binding_invalid",
        "games_semantic_backend_natural_model_file_changed",
        "games_semantic_backend_natural_model_file_mismatch",
        "games_semantic_backend_natural_model_file_set_invalid",
        "games_semantic_backend_natural_model_file_unavailable",
        "games_semantic_backend_natural_model_file_unsafe",
        "games_semantic_backend_natural_model_manifest_invalid",
        "games_semantic_backend_natural_model_not_verified",
        "games_semantic_backend_natural_no_passing_candidate",
        "games_semantic_backend_natural_quality_authority_invalid",
        "games_semantic_backend_natural_quality_evaluator_unavailable",
        "games_semantic_backend_natural_quality_evidence_invalid",
        "games_semantic_backend_natural_quality_file_changed",
        "games_semantic_backend_natural_quality_invalid",
        "games_semantic_backend_natural_quality_measurement_failed",
        "games_semantic_backend_natural_quality_measurement_invalid",
        "games_semantic_backend_natural_quality_model_manifest_invalid",
        "games_semantic_backend_natural_quality_not_verified",
        "games_semantic_backend_natural_quality_runtime_version_invalid",
        "games_semantic_backend_natural_recipe_mismatch",
        "games_semantic_backend_natural_reference_missing",
        "games_semantic_backend_natural_reference_too_long",
        "games_semantic_backend_natural_spoken_text_invalid",
        "games_semantic_backend_natural_timing_evidence_mismatch",
        "games_semantic_backend_natural_timing_plan_invalid",
        "games_semantic_backend_natural_trailing_padding_invalid",
        "games_semantic_backend_natural_voxcpm2_runtime_unavailable",
        "games_semantic_backend_original_text_invalid"
    };

    /// <summary>
    /// Parses one fixed-column numeric line, where fields[0] is the event token and fields[i+1]
    /// must be "names[i]=value". It returns null if the count differs, a name is out of place or a
    /// value breaks the number rules. Otherwise it returns a "common-resource" record whose Code is
    /// the caller's code and whose WorkerStage is the matching stage label.
    /// </summary>
    private static GamesRuntimeFailure? NumericObservation(
        string[] fields,
        string[] names,
        string code)
    {
        // The +1 accounts for the event token, so a pressure line needs exactly 13 fields. Extra
        // or missing columns reject the whole line.
        if (fields.Length != names.Length + 1)
        {
            return null;
        }

        // The ordinal comparer matches the case-sensitive column names in the arrays.
        var measurements = new Dictionary<string, ulong?>(StringComparer.Ordinal);
        for (var index = 0; index < names.Length; index++)
        {
            // Each name is checked by position as well as spelling, so reordered columns fail even
            // when every name is present.
            var prefix = names[index] + "=";
            if (!fields[index + 1].StartsWith(prefix, StringComparison.Ordinal))
            {
                return null;
            }
            var value = fields[index + 1][prefix.Length..];
            // Which column indices may report -1 depends on code, and the default arm covers
            // "pressure". For example, in "resident-host" index 3 is physical_bytes, so
            // "physical_bytes=-1" stores null. "total_bytes=-1" at index 1 goes on to the parse
            // step instead, fails there and rejects the line.
            var unavailable = code switch
            {
                "child" => index >= 2,
                "resident-gpu" => index >= 2,
                "resident-host" => index is 3 or 4,
                "admission-capacity" => index is 6 or 7 or 8,
                "admission-budget" => index is 3 or 4,
                _ => index is 3 or 4 or 11
            };
            // The literal "-1" is the only unavailable marker. A value such as "-01" goes to the
            // parse step and fails, because NumberStyles.None accepts no sign.
            if (unavailable && value == "-1")
            {
                measurements[names[index]] = null;
                continue;
            }
            // NumberStyles.None admits only decimal digits, with no sign, spaces or separators, so
            // an empty value also fails. The cap is 2^53−1, the largest integer a double holds
            // exactly. The round-trip comparison rejects leading zeros: "007" parses to 7, which
            // formats as "7" and does not equal the input. For admission-capacity index 6
            // (requested_gpu_present), only 0 or 1 passes.
            if (!ulong.TryParse(
                    value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var parsed) ||
                parsed > 9_007_199_254_740_991UL ||
                (code == "admission-capacity" && index == 6 && parsed > 1UL) ||
                value != parsed.ToString(CultureInfo.InvariantCulture))
            {
                return null;
            }
            measurements[names[index]] = parsed;
        }

        // This label goes into WorkerStage. The record's Stage slot is the fixed "common-resource"
        // for all six numeric shapes.
        var stage = code switch
        {
            "pressure" => "host-pressure",
            "child" => "owned-scope",
            "resident-host" => "resident-host",
            "resident-gpu" => "resident-gpu",
            "admission-capacity" => "ledger-capacity",
            "admission-budget" => "ledger-budget",
            _ => null
        };

        return new GamesRuntimeFailure(
            "common-resource",
            code,
            null,
            stage,
            null,
            measurements);
    }

    /// <summary>
    /// Maps an "error=" field to its bare name by exact, case-sensitive matching. Any other text
    /// gives null, which both callers treat as a rejected line.
    /// </summary>
    private static string? AdmissionError(string field) => field switch
    {
        "error=Invalid" => "Invalid",
        "error=Storage" => "Storage",
        "error=OwnerChanged" => "OwnerChanged",
        "error=CapacityStale" => "CapacityStale",
        "error=CapacityUnavailable" => "CapacityUnavailable",
        "error=Conflict" => "Conflict",
        "error=NotFound" => "NotFound",
        "error=InvalidTransition" => "InvalidTransition",
        "error=RecoveryRequired" => "RecoveryRequired",
        _ => null
    };

    /// <summary>
    /// Parses an admission denial. The resident flag chooses the allowed stage list and the
    /// record's Stage ("common-resident-admission" or "common-localize-admission"). Code is
    /// "denied" in every record this method returns.
    /// </summary>
    private static GamesRuntimeFailure? AdmissionFailure(
        string[] fields,
        bool resident)
    {
        // A denial has either three fields (token, stage, error) or six, where the extra three
        // carry RAM readings and CPU availability.
        if (fields.Length is not (3 or 6))
        {
            return null;
        }
        var stage = resident
            ? fields[1] switch
            {
                "stage=plan" => "plan",
                "stage=host-capacity" => "host-capacity",
                "stage=host-pressure" => "host-pressure",
                "stage=gpu-inventory" => "gpu-inventory",
                "stage=gpu-stale" => "gpu-stale",
                "stage=gpu-device" => "gpu-device",
                "stage=gpu-memory" => "gpu-memory",
                "stage=gpu-load" => "gpu-load",
                "stage=gpu-display" => "gpu-display",
                "stage=gpu-capacity" => "gpu-capacity",
                "stage=reservation-id" => "reservation-id",
                "stage=ledger-lock" => "ledger-lock",
                "stage=clock" => "clock",
                "stage=ledger-reserve" => "ledger-reserve",
                "stage=lifecycle" => "lifecycle",
                _ => null
            }
            : fields[1] switch
            {
                "stage=preflight" => "preflight",
                "stage=worker-io" => "worker-io",
                "stage=worker-resident" => "worker-resident",
                _ => null
            };
        // The stage is checked against the list for the chosen kind only, so a resident stage name
        // on a localize line comes back null and is rejected just below.
        var error = AdmissionError(fields[2]);
        if (stage is null || error is null)
        {
            return null;
        }
        IReadOnlyDictionary<string, ulong?>? measurements = null;
        if (fields.Length == 6)
        {
            // The six-field form is accepted only for a non-resident preflight stage with
            // CapacityUnavailable. Extra fields with any other stage or error reject the line.
            if (resident || stage != "preflight" || error != "CapacityUnavailable")
            {
                return null;
            }
            var values = new Dictionary<string, ulong?>(StringComparer.Ordinal);
            // These use the same digit, cap and no-leading-zero rules as NumericObservation, but
            // without the -1 marker, so both RAM readings must be present. Example:
            // "required_ram_bytes=4096 available_ram_bytes=1024 cpu_available=true" yields
            // required_ram_bytes 4096, available_ram_bytes 1024 and cpu_available 1.
            foreach (var (index, name) in new[] { (3, "required_ram_bytes"), (4, "available_ram_bytes") })
            {
                var prefix = name + "=";
                if (!fields[index].StartsWith(prefix, StringComparison.Ordinal))
                {
                    return null;
                }
                var value = fields[index][prefix.Length..];
                if (!ulong.TryParse(
                        value,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var parsed) ||
                    parsed > 9_007_199_254_740_991UL ||
                    value != parsed.ToString(CultureInfo.InvariantCulture))
                {
                    return null;
                }
                values[name] = parsed;
            }
            // The boolean is stored as 1 or 0 so it fits the ulong? measurement dictionary.
            ulong? availability = fields[5] switch
            {
                "cpu_available=true" => 1UL,
                "cpu_available=false" => 0UL,
                _ => null
            };
            if (availability is null)
            {
                return null;
            }
            values["cpu_available"] = availability;
            measurements = values;
        }
        // The stage goes into WorkerStage and the error into WorkerCategory. Measurements stays
        // null for the three-field form.
        return new GamesRuntimeFailure(
            resident ? "common-resident-admission" : "common-localize-admission",
            "denied",
            WorkerCode: null,
            WorkerStage: stage,
            WorkerCategory: error,
            Measurements: measurements);
    }

    /// <summary>
    /// Returns a record for a recognised, fully valid line and null for anything else, including
    /// unknown event tokens. Each branch tests the first token together with the field count.
    /// Patterns ending in ".." pass any count on to helpers that check it themselves.
    /// </summary>
    internal static GamesRuntimeFailure? Parse(string line)
    {
        // Splitting on a single space means doubled spaces produce empty fields, and surrounding
        // whitespace stays inside the first or last field. Either one makes exact matching fail,
        // so the line is rejected.
        var fields = line.Split(' ');
        // Dependency custody takes exactly four fields. Code holds the source with hyphens, and
        // files and verified_bytes go into Measurements.
        if (fields is ["common_localize_runtime_dependency_custody", { } sourceField, { } filesField, { } bytesField])
        {
            var source = sourceField switch
            {
                "source=held_files" => "held-files",
                "source=full_hash" => "full-hash",
                "source=verified_members" => "verified-members",
                _ => null
            };
            if (source is null ||
                !filesField.StartsWith("files=", StringComparison.Ordinal) ||
                !bytesField.StartsWith("verified_bytes=", StringComparison.Ordinal))
            {
                return null;
            }
            var filesValue = filesField["files=".Length..];
            var bytesValue = bytesField["verified_bytes=".Length..];
            // files must be 1 to 8192 and verified_bytes at most 2^53−1, both without leading
            // zeros. A held_files source must report verified_bytes=0. For example,
            // "source=held_files files=3 verified_bytes=0" passes, while verified_bytes=10 with
            // that source is rejected.
            if (!ulong.TryParse(
                    filesValue,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var files) ||
                files > 8192UL ||
                files == 0UL ||
                filesValue != files.ToString(CultureInfo.InvariantCulture) ||
                !ulong.TryParse(
                    bytesValue,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var verifiedBytes) ||
                verifiedBytes > 9_007_199_254_740_991UL ||
                bytesValue != verifiedBytes.ToString(CultureInfo.InvariantCulture) ||
                (source == "held-files" && verifiedBytes != 0UL))
            {
                return null;
            }
            return new GamesRuntimeFailure(
                "common-dependency-custody",
                source,
                null,
                null,
                null,
                new Dictionary<string, ulong?>
                {
                    ["files"] = files,
                    ["verified_bytes"] = verifiedBytes
                });
        }

        // An operation failure has three fields. The operation name goes into WorkerStage and the
        // error code into Code, with Stage "common-operation".
        if (fields is ["common_localize_operation_failed", { } failedOperationField, { } operationErrorField])
        {
            var failedOperation = failedOperationField switch
            {
                "operation=Bootstrap" => "Bootstrap",
                "operation=Provision" => "Provision",
                "operation=Download" => "Download",
                "operation=CancelDownload" => "CancelDownload",
                "operation=Runtime" => "Runtime",
                "operation=Recover(Cancel)" => "Recover(Cancel)",
                "operation=Recover(Fail)" => "Recover(Fail)",
                "operation=Recover(Timeout)" => "Recover(Timeout)",
                "operation=Recover(Expiry)" => "Recover(Expiry)",
                _ => null
            };
            if (failedOperation is null || !operationErrorField.StartsWith("error_code=", StringComparison.Ordinal))
            {
                return null;
            }
            var operationErrorCode = operationErrorField["error_code=".Length..];
            // The code after "error_code=" must be in LocalizeOperationCodes, so an empty code or
            // a code from another family returns null.
            return LocalizeOperationCodes.Contains(operationErrorCode)
                ? new GamesRuntimeFailure("common-operation", operationErrorCode, null, failedOperation, null)
                : null;
        }

        // A runtime start failure mirrors the operation branch, using a start-stage list instead
        // of operation names and Stage "common-runtime-start".
        if (fields is ["common_localize_runtime_start_failed", { } startStageField, { } startErrorField])
        {
            var startStage = startStageField switch
            {
                "stage=configuration" => "configuration",
                "stage=artifact-directory" => "artifact-directory",
                "stage=state-directory" => "state-directory",
                "stage=signing-key" => "signing-key",
                "stage=service-store" => "service-store",
                "stage=runtime-acquisition" => "runtime-acquisition",
                "stage=driver" => "driver",
                _ => null
            };
            if (startStage is null || !startErrorField.StartsWith("error_code=", StringComparison.Ordinal))
            {
                return null;
            }
            var startErrorCode = startErrorField["error_code=".Length..];
            return LocalizeOperationCodes.Contains(startErrorCode)
                ? new GamesRuntimeFailure("common-runtime-start", startErrorCode, null, startStage, null)
                : null;
        }

        // A metadata stage line matches only when its third field is literally "outcome=failed".
        // Other outcomes skip this branch, and since no later branch takes this token, they end as
        // null.
        if (fields is ["common_localize_metadata_stage", { } metadataStageField, "outcome=failed", { } metadataErrorField])
        {
            var metadataStage = metadataStageField switch
            {
                "stage=retained-authority" => "retained-authority",
                "stage=installed-authority" => "installed-authority",
                "stage=authority-binding" => "authority-binding",
                "stage=authority-bootstrap" => "authority-bootstrap",
                "stage=owned-document" => "owned-document",
                _ => null
            };
            if (metadataStage is null || !metadataErrorField.StartsWith("error_code=", StringComparison.Ordinal))
            {
                return null;
            }
            var metadataErrorCode = metadataErrorField["error_code=".Length..];
            return LocalizeOperationCodes.Contains(metadataErrorCode)
                ? new GamesRuntimeFailure("common-metadata", metadataErrorCode, null, metadataStage, null)
                : null;
        }

        // A database custody line has three fields for the main file, or four for a sidecar, where
        // the extra second field names the suffix.
        if (fields is ["common_database_custody_failed", _, _] or ["common_database_custody_failed", _, _, _])
        {
            // Stage and field count are matched together. A main stage on a four-field line, or a
            // sidecar stage on a three-field line, gives null.
            var custodyStage = (fields[1], fields.Length) switch
            {
                ("stage=main-before", 3) => "main-before",
                ("stage=main-after", 3) => "main-after",
                ("stage=sidecar-metadata", 4) => "sidecar-metadata",
                ("stage=sidecar-policy", 4) => "sidecar-policy",
                _ => null
            };
            // Three fields mean the main database file. With four fields the suffix is read from
            // fields[2], so "suffix=-wal" becomes "wal".
            var custodyFile = fields.Length == 3
                ? "main"
                : fields[2] switch
                {
                    "suffix=-wal" => "wal",
                    "suffix=-shm" => "shm",
                    "suffix=-journal" => "journal",
                    _ => null
                };
            // The kind is always the last field, whichever length the line has.
            var custodyKind = fields[^1] switch
            {
                "kind=PermissionDenied" => "PermissionDenied",
                "kind=NotFound" => "NotFound",
                "kind=WouldBlock" => "WouldBlock",
                "kind=Interrupted" => "Interrupted",
                "kind=InvalidData" => "InvalidData",
                "kind=InvalidInput" => "InvalidInput",
                "kind=Other" => "Other",
                _ => null
            };
            // Any unrecognised part rejects the line. Under Stage "common-database", the record
            // puts the file in WorkerCode, the stage in WorkerStage and the kind in
            // WorkerCategory.
            return custodyStage is null || custodyFile is null || custodyKind is null
                ? null
                : new GamesRuntimeFailure(
                    "common-database",
                    "custody-failed",
                    WorkerCode: custodyFile,
                    WorkerStage: custodyStage,
                    WorkerCategory: custodyKind);
        }

        // A renewal failure has three fields. The code becomes Code, and elapsed_ms becomes the
        // only measurement.
        if (fields is ["common_renewal_failed", { } renewalCodeField, { } elapsedField])
        {
            var renewalCode = renewalCodeField switch
            {
                "code=transport" => "transport",
                "code=rejected" => "rejected",
                "code=expired" => "expired",
                "code=service-unavailable" => "service-unavailable",
                "code=http" => "http",
                "code=invalid-receipt" => "invalid-receipt",
                "code=internal" => "internal",
                _ => null
            };
            if (renewalCode is null || !elapsedField.StartsWith("elapsed_ms=", StringComparison.Ordinal))
            {
                return null;
            }
            var elapsedValue = elapsedField["elapsed_ms=".Length..];
            // The same strict digit rules apply: "elapsed_ms=250" gives 250, while
            // "elapsed_ms=0250" or "elapsed_ms=+250" is rejected.
            if (!ulong.TryParse(
                    elapsedValue,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var elapsed) ||
                elapsed > 9_007_199_254_740_991UL ||
                elapsedValue != elapsed.ToString(CultureInfo.InvariantCulture))
            {
                return null;
            }
            return new GamesRuntimeFailure(
                "common-renewal",
                renewalCode,
                null,
                null,
                null,
                new Dictionary<string, ulong?>
                {
                    ["elapsed_ms"] = elapsed
                });
        }

        // The ".." patterns only choose the helper. The field count and column names are checked
        // inside NumericObservation.
        if (fields is [
            "common_resource_pressure",
            ..
        ])
        {
            return NumericObservation(
                fields,
                PressureFields,
                "pressure");
        }
        // Each numeric token passes its own column list and code. The code decides both which
        // columns may be -1 and the stage label stored in the record.
        if (fields is ["common_resource_child", ..])
        {
            return NumericObservation(fields, ChildFields, "child");
        }
        if (fields is ["common_resident_admission_host", ..])
        {
            return NumericObservation(fields, ResidentHostFields, "resident-host");
        }
        if (fields is ["common_resident_admission_gpu", ..])
        {
            return NumericObservation(fields, ResidentGpuFields, "resident-gpu");
        }
        if (fields is ["common_resource_admission_capacity", ..])
        {
            return NumericObservation(fields, AdmissionCapacityFields, "admission-capacity");
        }
        if (fields is ["common_resource_admission_budget", ..])
        {
            return NumericObservation(fields, AdmissionBudgetFields, "admission-budget");
        }
        // Both admission-failed tokens share AdmissionFailure, and the flag selects the stage list
        // and the Stage value.
        if (fields is ["common_localize_admission_failed", ..])
        {
            return AdmissionFailure(fields, resident: false);
        }
        if (fields is ["common_resident_admission_failed", ..])
        {
            return AdmissionFailure(fields, resident: true);
        }
        // A resource permission denial has four fields: scope, stage and an admission error. It
        // shares Stage "common-resource" with the numeric readings, but its Code is "denied",
        // which no numeric code uses.
        if (fields is ["common_resource_permission_denied", { } scope, { } stageField, { } errorField])
        {
            var resourceScope = scope switch
            {
                "kind=memory" => "memory",
                "kind=resident" => "resident",
                _ => null
            };
            var stage = stageField switch
            {
                "stage=host-capacity" => "host-capacity",
                "stage=gpu-inventory" => "gpu-inventory",
                "stage=host-pressure" => "host-pressure",
                "stage=clock" => "clock",
                "stage=ledger-lock" => "ledger-lock",
                "stage=ledger-check" => "ledger-check",
                "stage=claim" => "claim",
                _ => null
            };
            var error = AdmissionError(errorField);
            // The scope goes into WorkerCode, the stage into WorkerStage and the error into
            // WorkerCategory. An unknown value in any of the three rejects the line.
            return resourceScope is null || stage is null || error is null
                ? null
                : new GamesRuntimeFailure(
                    "common-resource",
                    "denied",
                    WorkerCode: resourceScope,
                    WorkerStage: stage,
                    WorkerCategory: error);
        }

        // A localize permission denial has just the reason field, and only the reason is kept, in
        // WorkerCategory.
        if (fields is ["common_localize_permission_denied", { } category])
        {
            var reason = category switch
            {
                "reason=product" => "product",
                "reason=owner-epoch" => "owner-epoch",
                "reason=owner-validation" => "owner-validation",
                "reason=member-unavailable" => "member-unavailable",
                "reason=member-generation" => "member-generation",
                "reason=authorization" => "authorization",
                _ => null
            };
            return reason is null ? null : new(
                "common-permission",
                "denied",
                WorkerCode: null,
                WorkerStage: null,
                WorkerCategory: reason);
        }

        // A stream cancellation comes in two lengths: four fields (operation, member, memory) or
        // five, with a deadline flag after the operation.
        if (fields is
            ["common_localize_stream_cancelled", _, _, _] or
            ["common_localize_stream_cancelled", _, _, _, _])
        {
            var operation = fields[1] switch
            {
                "operation=Bootstrap" => "Bootstrap",
                "operation=Provision" => "Provision",
                "operation=Download" => "Download",
                "operation=CancelDownload" => "CancelDownload",
                "operation=Runtime" => "Runtime",
                "operation=Recover(Cancel)" => "Recover(Cancel)",
                "operation=Recover(Fail)" => "Recover(Fail)",
                "operation=Recover(Timeout)" => "Recover(Timeout)",
                "operation=Recover(Expiry)" => "Recover(Expiry)",
                _ => null
            };
            // Four fields mean there is no deadline field, recorded as "progress-owned". With five
            // fields, "deadline=true" maps to "deadline" and "deadline=false" to
            // "within-deadline".
            var freshnessResult = fields.Length == 4
                ? "progress-owned"
                : fields[2] switch
                {
                    "deadline=true" => "deadline",
                    "deadline=false" => "within-deadline",
                    _ => null
                };
            // Member and memory are always the last two fields, so counting from the end finds
            // them in both forms: indices 2 and 3 for four fields, 3 and 4 for five.
            var diagnosticIndex = fields.Length - 2;
            var member = fields[diagnosticIndex] switch
            {
                "member_permitted=true" => "member-permitted",
                "member_permitted=false" => "member-denied",
                _ => null
            };
            var memory = fields[diagnosticIndex + 1] switch
            {
                "memory_permitted=true" => "memory-permitted",
                "memory_permitted=false" => "memory-denied",
                _ => null
            };
            // A Runtime operation gives Stage "common-runtime-stream" with Code "cancelled". Other
            // operations give Stage "common-operation-stream" with the operation as Code. In both
            // cases freshness, member and memory fill the three worker slots.
            return operation is null || freshnessResult is null || member is null || memory is null
                ? null
                : operation == "Runtime"
                    ? new(
                        "common-runtime-stream",
                        "cancelled",
                        WorkerCode: freshnessResult,
                        WorkerStage: member,
                        WorkerCategory: memory)
                    : new(
                        "common-operation-stream",
                        operation,
                        WorkerCode: freshnessResult,
                        WorkerStage: member,
                        WorkerCategory: memory);
        }

        // This is the last branch. Worker lines have four or six fields and driver lines exactly
        // three, so a five-field worker line, or any other token, returns null here.
        var worker = fields.Length is 4 or 6 &&
                     fields[0] == "common_localize_worker_failed";
        var driver = fields is ["common_localize_driver_failed", _, _];
        if (!worker && !driver)
        {
            return null;
        }

        // Worker lines name a stage in fields[1] and driver lines an operation. Both put the error
        // code in fields[2].
        var stagePrefix = worker ? "stage=" : "operation=";
        if (!fields[1].StartsWith(stagePrefix, StringComparison.Ordinal) ||
            !fields[2].StartsWith("error_code=", StringComparison.Ordinal))
        {
            return null;
        }

        var stageCode = fields[1][stagePrefix.Length..];
        var code = fields[2]["error_code=".Length..];
        // Only the prefixes are checked here. The values are checked after the worker code further
        // down.
        var workerDiagnostics = worker &&
                                fields.Length == 6 &&
                                fields[4].StartsWith("worker_stage=", StringComparison.Ordinal) &&
                                fields[5].StartsWith("worker_category=", StringComparison.Ordinal);
        // The allowed stage names differ by line kind, and "private-scene" is the only name in
        // both lists. The bare stage text becomes the record's Stage, without a "common-" prefix.
        var publicStage = worker
            ? stageCode is "spawn" or "input" or "readiness" or "execution" or "cleanup" or "process-exit" or "private-scene"
            : stageCode is "record-original-stage" or "prepare-original" or "probe" or "capacity" or "execute-stage" or "private-scene" or "force-stop";
        if (!publicStage)
        {
            return null;
        }
        // Worker and driver lines share this error-code list, which is separate from
        // LocalizeOperationCodes.
        if (code is not (
                "localize_universal_runtime_integrity" or
                "localize_universal_runtime_cancelled" or
                "localize_universal_runtime_admission" or
                "localize_universal_runtime_incapable" or
                "localize_universal_runtime_worker" or
                "localize_universal_runtime_invalid_response" or
                "localize_universal_runtime_io" or
                "localize_universal_runtime_cleanup" or
                "localize_universal_runtime_timeout" or
                "localize_universal_runtime_expired" or
                "localize_universal_runtime_revoked" or
                "localize_universal_runtime_invalid_binding" or
                "localize_universal_runtime_invalid_json" or
                "localize_universal_runtime_noncanonical" or
                "localize_universal_runtime_invalid_schema" or
                "localize_universal_runtime_unknown_key" or
                "localize_universal_runtime_unsafe_path" or
                "localize_universal_runtime_invalid_signature" or
                "localize_universal_runtime_unsupported_platform" or
                "unavailable"))
        {
            return null;
        }
        // A worker line must carry a worker_code field at index 3, even when its value is later
        // dropped.
        if (worker && !fields[3].StartsWith("worker_code=", StringComparison.Ordinal))
        {
            return null;
        }
        var workerCode = worker ? fields[3]["worker_code=".Length..] : null;
        // An unlisted worker code is cleared instead of rejected, so the line still yields a
        // record, with a null WorkerCode. For a driver line, workerCode is null from the start.
        if (workerCode is not null && !WorkerCodes.Contains(workerCode))
        {
            workerCode = null;
        }
        // A six-field worker line whose last two fields lack the worker_stage= and
        // worker_category= prefixes is rejected.
        if (worker && fields.Length == 6 && !workerDiagnostics)
        {
            return null;
        }
        string? workerStage = null;
        string? workerCategory = null;
        // Only worker lines can reach this point with six fields, since driver lines have three.
        if (fields.Length == 6)
        {
            workerStage = fields[4]["worker_stage=".Length..];
            workerCategory = fields[5]["worker_category=".Length..];
            // The first whole combination that is accepted: this listed worker code with stage
            // "windows.create-process" and category "environment". Because unlisted codes were
            // cleared above, it matches only when the code is in WorkerCodes.
            var classifiedWindowsCreateFailure = workerCode == "games_isolation_launcher_windows_worker_create_failed" &&
                                                 workerStage == "windows.create-process" &&
                                                 workerCategory == "environment";
            // The second accepted combination, for diagnostic retention. It holds only under the
            // "execution" stage with the "incapable" code, and only for the four listed
            // categories.
            var classifiedRetentionFailure =
                stageCode == "execution" &&
                code == "localize_universal_runtime_incapable" &&
                workerStage == "execution.diagnostic-retention" &&
                workerCategory is "retained" or "memory-denied" or "io-failed" or "scope-unavailable";
            // Outside those two combinations, the worker stage must be one of the private-scene
            // sub-stages and the category one of the listed kinds, each checked on its own.
            // "worker_stage=private-scene.load-model worker_category=memory" passes.
            // "worker_stage=execution.diagnostic-retention worker_category=memory" fails: "memory"
            // is not a retention category, and that stage is not in the private-scene list.
            if (!classifiedWindowsCreateFailure &&
                !classifiedRetentionFailure &&
                (workerStage is not ("private-scene.resources" or
                        "private-scene.libraries" or "private-scene.request" or
                        "private-scene.binding" or "private-scene.execute" or
                        "private-scene.cleanup" or "private-scene.hold-assets" or
                        "private-scene.environment" or "private-scene.synchronize" or
                        "private-scene.cuda-admission" or
                        "private-scene.load-model" or
                        "private-scene.validate-result" or
                        "private-scene.write-result") ||
                 workerCategory is not ("memory" or "import" or "io" or "assertion" or "metadata" or
                        "internal" or "type" or "validation" or "runtime")))
            {
                return null;
            }
        }

        // Four-field worker lines and three-field driver lines reach this point with null
        // WorkerStage and WorkerCategory, and no record built here has Measurements.
        return new(stageCode, code, workerCode, workerStage, workerCategory);
    }
}
