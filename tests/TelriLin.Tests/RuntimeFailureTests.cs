/*
 * GamesRuntimeFailure.Parse recognises one-line runtime failure reports, each a family keyword
 * followed by key=value fields, and maps them to a Stage, a Code and optional details. Each family
 * accepts only its own field set and value ranges; any other line yields null rather than a
 * partial record.
 */
using TelriLin.Windows;
using Xunit;

namespace TelriLin.Tests;

public class RuntimeFailureTests
{
    /// <summary>
    /// Rows come in pairs: a valid line with the stage it maps to, then a near miss that must
    /// return null, such as an unknown source, error code, stage, kind, reason or outcome. Worker
    /// and driver lines report their own stage (execution, probe) instead of a common-* one.
    /// </summary>
    [Theory]
    [InlineData("common_localize_runtime_dependency_custody source=full_hash files=3 verified_bytes=1024", "common-dependency-custody")]
    [InlineData("common_localize_runtime_dependency_custody source=held_files files=3 verified_bytes=5", null)]
    [InlineData("common_localize_operation_failed operation=Download error_code=localize_pipeline_storage", "common-operation")]
    [InlineData("common_localize_operation_failed operation=Download error_code=localize_pipeline_unknown", null)]
    [InlineData("common_localize_runtime_start_failed stage=driver error_code=localize_product_service_internal", "common-runtime-start")]
    [InlineData("common_localize_runtime_start_failed stage=network error_code=localize_product_service_internal", null)]
    [InlineData("common_localize_metadata_stage stage=owned-document outcome=failed error_code=localize_pipeline_corrupt", "common-metadata")]
    [InlineData("common_localize_metadata_stage stage=owned-document outcome=passed error_code=localize_pipeline_corrupt", null)]
    [InlineData("common_database_custody_failed stage=sidecar-metadata suffix=-wal kind=NotFound", "common-database")]
    [InlineData("common_database_custody_failed stage=main-before suffix=-wal kind=NotFound", null)]
    [InlineData("common_renewal_failed code=expired elapsed_ms=150", "common-renewal")]
    [InlineData("common_renewal_failed code=expired elapsed_ms=0150", null)]
    [InlineData("common_resource_pressure observed_unix=1 total_bytes=2 available_bytes=3 physical_bytes=-1 pagefile_bytes=-1 disk_bytes=6 reserve_bytes=7 control_bytes=8 requested_ram_bytes=9 held_ram_bytes=10 held_cpu_threads=11 held_vram_bytes=-1", "common-resource")]
    [InlineData("common_resource_pressure observed_unix=1 total_bytes=-1 available_bytes=3 physical_bytes=4 pagefile_bytes=5 disk_bytes=6 reserve_bytes=7 control_bytes=8 requested_ram_bytes=9 held_ram_bytes=10 held_cpu_threads=11 held_vram_bytes=12", null)]
    [InlineData("common_resource_admission_capacity requested_cpu_threads=1 available_cpu_threads=2 requested_ram_bytes=3 available_ram_bytes=4 requested_gpu_count=0 available_gpu_count=0 requested_gpu_present=1 requested_vram_bytes=-1 available_vram_bytes=-1 held_claim_count=0", "common-resource")]
    [InlineData("common_resource_admission_capacity requested_cpu_threads=1 available_cpu_threads=2 requested_ram_bytes=3 available_ram_bytes=4 requested_gpu_count=0 available_gpu_count=0 requested_gpu_present=2 requested_vram_bytes=-1 available_vram_bytes=-1 held_claim_count=0", null)]
    [InlineData("common_localize_admission_failed stage=preflight error=CapacityUnavailable required_ram_bytes=10 available_ram_bytes=5 cpu_available=true", "common-localize-admission")]
    [InlineData("common_resident_admission_failed stage=preflight error=Invalid", null)]
    [InlineData("common_resource_permission_denied kind=memory stage=clock error=Conflict", "common-resource")]
    [InlineData("common_resource_permission_denied kind=disk stage=clock error=Conflict", null)]
    [InlineData("common_localize_permission_denied reason=product", "common-permission")]
    [InlineData("common_localize_permission_denied reason=quota", null)]
    [InlineData("common_localize_stream_cancelled operation=Runtime deadline=true member_permitted=true memory_permitted=false", "common-runtime-stream")]
    [InlineData("common_localize_stream_cancelled operation=Download deadline=maybe member_permitted=true memory_permitted=true", null)]
    [InlineData("common_localize_worker_failed stage=execution error_code=localize_universal_runtime_incapable worker_code=games_localize_cuda_thermal_pressure worker_stage=execution.diagnostic-retention worker_category=retained", "execution")]
    [InlineData("common_localize_worker_failed stage=execution error_code=localize_universal_runtime_io worker_code=unknown worker_stage=private-scene.execute worker_category=bogus", null)]
    [InlineData("common_localize_driver_failed operation=probe error_code=unavailable", "probe")]
    [InlineData("common_localize_driver_failed stage=probe error_code=unavailable", null)]
    [InlineData("common_localize_permission_denied  reason=product", null)]
    public void EachLineFamilyIsAcceptedOnlyInItsOwnForm(string line, string? stage)
    {
        // Parse returns null for rejected lines, and the null-conditional then makes the stage
        // null too. Other rejections: a number with a leading zero (0150), -1 in a field that may
        // not be unavailable such as total_bytes, requested_gpu_present=2, deadline=maybe, a
        // double space after the keyword, and a driver line with stage= where operation= is
        // expected.
        Assert.Equal(stage, GamesRuntimeFailure.Parse(line)?.Stage);
    }

    [Fact]
    public void UnavailableMeasurementsStayAsNullValuesAndUnknownWorkerCodesAreDropped()
    {
        // physical_bytes=-1 marks an unavailable measurement. The key stays in Measurements with a
        // null value, while present values parse as unsigned numbers (held_vram_bytes gives 12UL).
        var pressure = GamesRuntimeFailure.Parse("common_resource_pressure observed_unix=1 total_bytes=2 available_bytes=3 physical_bytes=-1 pagefile_bytes=5 disk_bytes=6 reserve_bytes=7 control_bytes=8 requested_ram_bytes=9 held_ram_bytes=10 held_cpu_threads=11 held_vram_bytes=12")!;
        // A worker line with an unlisted worker_code still parses; only that field becomes null,
        // and error_code becomes the Code.
        var worker = GamesRuntimeFailure.Parse("common_localize_worker_failed stage=spawn error_code=localize_universal_runtime_worker worker_code=games_unlisted")!;

        // Pressure lines get the code 'pressure' and the worker stage 'host-pressure', although
        // they carry neither field.
        Assert.Equal(("pressure", "host-pressure"), (pressure.Code, pressure.WorkerStage));
        Assert.True(pressure.Measurements!.ContainsKey("physical_bytes"));
        Assert.Null(pressure.Measurements["physical_bytes"]);
        Assert.Equal(12UL, pressure.Measurements["held_vram_bytes"]);
        Assert.Equal(("localize_universal_runtime_worker", null), (worker.Code, worker.WorkerCode));
    }
}
