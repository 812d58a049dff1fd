/*
 * SensorValuePolicy checks a reading's value against a general bound and per-type bounds. Through
 * Normalize, it turns a rejected ok reading into a failed one with no value and a named reason,
 * and Describe turns that reason into user text tagged with the policy version. SensorSetup works
 * separately: it demands administrator rights, checks the bundled installer against a fixed
 * SHA-256 hash, runs it, and maps its exit code to errors.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using GarnoRel.Recorder.Core;

namespace GarnoRel.Recorder.Core;

/// <summary>
/// Numeric admission guards for sensor readings; invalid values are omitted,
/// not clamped.
/// </summary>
internal static class SensorValuePolicy
{
    internal const string Version = "recorder-1.0-numeric-v1";

    /// <summary>
    /// Checks run in order and the first match wins. A load of 150 passes the general bound and
    /// then fails load_out_of_range. A fan at -1 reaches the last rule, where only temperature,
    /// voltage and factor may be negative.
    /// </summary>
    internal static string? Failure(string type, double? value)
    {
        if (value is not { } finite) return "missing_value";
        if (!double.IsFinite(finite)) return "nonfinite_value";
        if (finite < -1e12 || finite > 1e12) return "number_out_of_range";
        if (type == "load" && (finite < 0 || finite > 100)) return "load_out_of_range";
        if (type == "temperature" && (finite < -273.15 || finite > 2000))
            return "temperature_out_of_range";
        return type is "temperature" or "voltage" or "factor" || finite >= 0
            ? null : "negative_value";
    }

    internal static SensorReading Normalize(SensorReading reading)
    {
        // A reading that is not ok loses its value, and keeps a failure reason only when its
        // status is failed. An unsupported or stale reading therefore carries none.
        if (reading.Status != "ok")
            return reading with { Value = null,
                ValidationFailure = reading.Status == "failed"
                    ? reading.ValidationFailure : null };
        var failure = Failure(reading.Type, reading.Value);
        // An ok reading that passes keeps its value and has any earlier reason cleared.
        return failure is null
            ? reading with { ValidationFailure = null }
            : reading with { Value = null, Status = "failed",
                ValidationFailure = failure };
    }

    internal static string Describe(string reason)
        => $"Invalid reading ({reason}) under {Version}; value omitted, "
           + "not clamped. This does not establish unsupported hardware.";
}

/// <summary>
/// Runs the bundled PawnIO installer for administrator-authorized
/// motherboard-sensor setup after checking its SHA-256 hash.
/// </summary>
public static class SensorSetup
{
    public const string PawnInstallerSha256 =
        "1f519a22e47187f70a1379a48ca604981c4fcf694f4e65b734aaa74a9fba3032";

    public static async Task RunAsync()
    {
        if (!StartupContext.IsAdministrator) throw new UnauthorizedAccessException(
            "Sensor setup requires administrator permission before recording.");

        // The file is hashed inside its own using block, so the stream is closed before the same
        // path is launched.
        var installer = Path.Combine(AppContext.BaseDirectory, "vendor", "PawnIO_setup.exe");
        using (var fs = File.OpenRead(installer))
        {
            var actual = Convert.ToHexString(SHA256.HashData(fs));
            if (!actual.Equals(PawnInstallerSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "Sensor installer integrity verification failed. Download a fresh Recorder package.");
        }

        // With shell execution the installer is started through the Windows shell. A null result
        // from Process.Start becomes an IOException.
        using var process = Process.Start(new ProcessStartInfo(installer)
        { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(installer)! })
            ?? throw new IOException("The sensor installer did not start.");
        await process.WaitForExitAsync();
        // 3010 gets its own restart message and is checked before the general non-zero case.
        if (process.ExitCode == 3010) throw new IOException(
            "Windows needs a restart to finish sensor setup. Restart Windows, then open Recorder again.");
        if (process.ExitCode != 0) throw new IOException(
            $"The sensor installer exited with code {process.ExitCode}. You can retry setup.");
    }
}
