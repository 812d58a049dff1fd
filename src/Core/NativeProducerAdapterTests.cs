/*
 * Runs a synthetic native peer, whose absolute path comes from an environment variable, through a
 * set of pipe scenarios, and records each outcome as an assertion name and a JSON artifact under
 * the given root directory. For each mode it creates an owner evidence pipe, launches the peer
 * with that mode and a fresh session name, binds and authenticates the peer, and may announce a
 * recording window and request a stop before checking the final frame and the peer's stdout
 * report. It then runs a hand-driven pipe exchange with delayed writes, a loop of capture faults
 * through PresentMonCapture, a preflight of the configured full producer binary when one is set,
 * and a read of the DXGI adapter inventory. A failed Check throws with its assertion name, so the
 * first failure ends the run, and the returned object summarizes what passed.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarnoRel.Recorder.Collection;

namespace GarnoRel.Recorder.Core;

internal static class NativeProducerAdapterTests
{
    internal static async Task<object> RunAsync(string root)
    {
        // A missing variable becomes an empty string, which fails IsPathFullyQualified, so an
        // absent path and a relative path both end in the same ArgumentException.
        string binary = Environment.GetEnvironmentVariable("GARNOREL_NATIVE_TEST_PEER") ?? "";
        if (!Path.IsPathFullyQualified(binary) || !File.Exists(binary))
        {
            throw new ArgumentException("An absolute synthetic peer path is required");
        }
        // The lowercase hex SHA-256 of the peer's bytes is computed once. It binds every scenario
        // and the capture loop, and it is returned as helper_sha256.
        string binarySha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(binary))).ToLowerInvariant();
        // assertions gathers every passed Check name, plus a few names added directly when an
        // expected exception is caught. scenarios gathers each mode's cloned peer report.
        var assertions = new List<string>();
        var scenarios = new List<object>();
        // Each mode is the peer's first argument and also steers the host. A "v3" or "v4" prefix
        // turns on GPU window retention in the pipe, "v4" also turns on adapter evidence, and a
        // "no-window" suffix expects a null window in the receipt.
        string[] modes = [
            "normal",
            "v2",
            "v3",
            "v3-no-window",
            "v4",
            "v4-no-window",
            "v4-query-failed",
            "cancel",
            "delayed-cancel"
        ];
        foreach (string mode in modes)
        {
            string session = "GarnoRel-" + Guid.NewGuid().ToString("N");
            // The pipe is built before the peer starts because its EnvironmentValues are passed
            // into the launched process.
            using var pipe = new OwnerEvidencePipe(
                session,
                42,
                gpuWindowRetention: mode.StartsWith("v3") || mode.StartsWith("v4"),
                adapterEvidence: mode.StartsWith("v4")
            );
            using Process process = Launch(mode, session, pipe.EnvironmentValues);
            // Both redirected streams are drained from launch onward, so the peer cannot stall on
            // a full output buffer. They are awaited only after the process exits.
            Task<string> stdout = process.StandardOutput.ReadToEndAsync();
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            try
            {
                // Binding to the process, binary path and hash comes before authentication, and
                // every launch in this method keeps that order.
                pipe.BindHelper(process, binary, binarySha);
                await pipe.AuthenticateAsync();
                // Only these modes announce a window, so the two no-window modes reach the receipt
                // with no window. The window runs from now to two seconds later, with
                // Stopwatch.Frequency passed as ticks per second.
                if (mode is "v3" or "v4" or "v4-query-failed")
                {
                    long ticks = Stopwatch.GetTimestamp();
                    await pipe.AnnounceWindowAsync(
                        ticks,
                        ticks + Stopwatch.Frequency * 2,
                        Stopwatch.Frequency
                    );
                    // After a short pause the identical window is announced again and must throw
                    // InvalidOperationException. If it succeeds, the plain Exception thrown next
                    // is not caught by that handler and fails the run.
                    await Task.Delay(80);
                    try
                    {
                        await pipe.AnnounceWindowAsync(
                            ticks,
                            ticks + Stopwatch.Frequency * 2,
                            Stopwatch.Frequency
                        );
                        throw new Exception("duplicate window accepted");
                    }
                    catch (InvalidOperationException)
                    {
                        assertions.Add("native_v3_duplicate_window_rejected_by_host");
                    }
                }
                // Every mode except "cancel" and "delayed-cancel" requests a stop, and the two
                // cancel modes end without one.
                if (mode is "normal" or "v2" || mode.StartsWith("v3") || mode.StartsWith("v4"))
                {
                    await pipe.RequestStopAsync();
                }
                if (mode == "delayed-cancel")
                {
                    try
                    {
                        // In delayed-cancel the read must fail with end of stream or an IO error.
                        // A frame arriving instead raises InvalidOperationException, which the
                        // filter does not catch.
                        await pipe.ReadFinalAsync(CancellationToken.None);
                        throw new InvalidOperationException("Unexpected final after cancellation fault");
                    }
                    catch (Exception ex) when (ex is EndOfStreamException or IOException)
                    {
                        assertions.Add("native_delayed_cancellation_closes_without_false_receipt");
                    }
                }
                else
                {
                    // "cancel" also reaches this branch, so it too must yield a receipt with
                    // events_lost equal to zero.
                    JsonElement frame = await pipe.ReadFinalAsync(CancellationToken.None);
                    Check(
                        frame.GetProperty("receipt").GetProperty("events_lost").GetUInt32() == 0,
                        $"native_mock_receipt_roundtrip_{mode}"
                    );
                    if (mode == "v2")
                    {
                        Check(
                            frame.GetProperty("shutdown_evidence")
                                .GetProperty("stdout_close_result")
                                .GetInt32() == 0,
                            $"native_v2_shutdown_observation_roundtrip"
                        );
                    }
                    if (mode.StartsWith("v3") || mode.StartsWith("v4"))
                    {
                        // Modes that announced a window need a positive in_window.retained, while
                        // no-window modes need the window property to be JSON null. Every v3 and
                        // v4 mode also caps the points array at 2048 entries.
                        JsonElement retention = frame.GetProperty("gpu_retention");
                        Check(
                            mode.EndsWith("no-window")
                                ? retention.GetProperty("window").ValueKind == JsonValueKind.Null
                                : retention.GetProperty("in_window").GetProperty("retained").GetInt32() > 0,
                            $"native_v3_window_or_absence_roundtrip_{mode}"
                        );
                        Check(
                            frame.GetProperty("gpu_context_evidence").GetProperty("points").GetArrayLength() <= 2048,
                            $"native_v3_bounded_points_{mode}"
                        );
                    }
                    // Only modes that produced a receipt write an artifact, so delayed-cancel
                    // leaves none.
                    SessionWriter.WriteJsonAtomic(
                        Path.Combine(root, "native-" + mode + ".synthetic.json"),
                        new
                        {
                            accepted = true,
                            depth = 0,
                            receipt = frame,
                            binding = pipe.ExportBinding()
                        }
                    );
                    if (mode == "v4")
                    {
                        // The v4 frame is passed with the same Check delegate, so its assertions
                        // land in the same list and fail the run in the same way.
                        OwnerBoundaryEvidenceTests.Run(frame, Check);
                    }
                }
                // WaitAsync limits the exit wait to 15 seconds, and the drained outputs are read
                // only after that.
                await WaitAsync(process);
                string output = await stdout;
                string errors = await stderr;
                // The stderr text is part of the assertion name, so a nonzero exit carries the
                // peer's errors in the exception message.
                Check(process.ExitCode == 0, $"native_peer_exit_{mode}: {errors}");
                using JsonDocument result = JsonDocument.Parse(output);
                // The peer's stdout must parse as JSON with finish_ms at most 2500. Clone keeps
                // the element valid after result is disposed at the end of the iteration.
                Check(result.RootElement.GetProperty("finish_ms").GetUInt64() <= 2500, $"native_cancellation_bounded_{mode}");
                scenarios.Add(new { mode, result = result.RootElement.Clone() });
            }
            finally
            {
                // If any step threw while the peer was still running, it is killed and awaited so
                // disposal sees an exited process.
                if (!process.HasExited)
                {
                    process.Kill();
                    await process.WaitForExitAsync();
                }
            }
        }
        // In this scenario the test opens the server pipe itself, named from a nonce it chose. It
        // passes that nonce, an owner id and its own pid to the peer through environment entries.
        // CurrentUserOnly limits clients to the same user, and one instance allows one connection.
        string injectSession = "GarnoRel-" + Guid.NewGuid().ToString("N");
        Guid requestedNonce = Guid.NewGuid();
        Guid requestedOwner = Guid.NewGuid();
        using var injectPipe = new NamedPipeServerStream(
            "GarnoRel-Evidence-" + requestedNonce.ToString("N"),
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly
        );
        using Process injectProcess = Launch(
            "normal",
            injectSession,
            new Dictionary<string, string>
            {
                ["GARNOREL_EVIDENCE_NONCE"] = requestedNonce.ToString("N"),
                ["GARNOREL_EVIDENCE_OWNER"] = requestedOwner.ToString("N"),
                ["GARNOREL_EVIDENCE_PARENT_PID"] = Environment.ProcessId.ToString()
            }
        );
        try
        {
            // One 12-second token covers the connection, the ready frame, both delays and both
            // writes.
            using var deadline = new CancellationTokenSource(12000);
            await injectPipe.WaitForConnectionAsync(deadline.Token);
            using JsonDocument ready = OwnerEvidencePipe.Parse(await OwnerEvidencePipe.ReadFrameAsync(
                injectPipe,
                deadline.Token
            ));
            // The ready frame must report helper_pid equal to the launched process id.
            Check(
                ready.RootElement.GetProperty("helper_pid").GetInt32() == injectProcess.Id,
                "native_slow_ack_peer_identity"
            );
            // Concatenating a Guid uses its default hyphenated "D" form, unlike the "N" form
            // placed in the environment.
            byte[] arm = Encoding.UTF8.GetBytes(
                "{\"schema\":\"garnorel.recorder.owner-ipc.v1\",\"command\":\"arm\",\"nonce\":\"" +
                requestedNonce + "\"}"
            );
            // BitConverter.GetBytes on an int gives a 4-byte length prefix in machine byte order.
            byte[] prefix = BitConverter.GetBytes(arm.Length);
            // The prefix goes out 2.7 s after the ready frame and the body 2.7 s after that, 5.4 s
            // in all. The peer is then expected to exit with code 11. An IOException on the body
            // write is ignored because the peer may already have closed its end.
            await Task.Delay(2700, deadline.Token);
            await injectPipe.WriteAsync(prefix, deadline.Token);
            await Task.Delay(2700, deadline.Token);
            try { await injectPipe.WriteAsync(arm, deadline.Token); } catch (IOException) { }
            await WaitAsync(injectProcess);
            Check(injectProcess.ExitCode == 11, "native_prefix_body_share_absolute_deadline");
        }
        finally
        {
            if (!injectProcess.HasExited)
            {
                injectProcess.Kill();
                await injectProcess.WaitForExitAsync();
            }
        }
        // Each fault number is the second argument to PresentMonCapture. Only 184 sets the fourth
        // argument true and announces a window.
        foreach (int fault in new[] { 180, 181, 182, 183, 184 })
        {
            using Process recorder = Process.GetCurrentProcess();
            await using var capture = new PresentMonCapture(
                binary,
                fault,
                binarySha,
                fault == 184,
                false
            );
            // The frame callback increments this counter with Interlocked. The loop polls it with
            // Volatile.Read every 10 ms for up to 3 seconds, after which exactly one frame and
            // zero rejected rows are required.
            int frames = 0;
            await capture.StartAsync(
                new TargetProcess(
                    recorder.Id,
                    recorder.ProcessName + ".exe",
                    new DateTimeOffset(recorder.StartTime.ToUniversalTime())
                ),
                "GarnoRel-" + Guid.NewGuid().ToString("N"),
                _ => Interlocked.Increment(ref frames),
                CancellationToken.None
            );
            long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency * 3;
            while (Volatile.Read(ref frames) == 0 && Stopwatch.GetTimestamp() < deadline)
            {
                await Task.Delay(10);
            }
            Check(
                frames == 1 && capture.RowsRejected == 0,
                "recorder_native_transport_frame_parser_roundtrip_" + fault
            );
            if (fault == 184)
            {
                long started = Stopwatch.GetTimestamp();
                // For 184 a 180-second window starting now is announced, with an 80 ms pause
                // before stopping. Its effect is checked later through
                // final_counters.gpu_retention.in_window.retained.
                capture.AnnounceRecordingWindow(
                    started,
                    started + Stopwatch.Frequency * 180,
                    Stopwatch.Frequency
                );
                await Task.Delay(80);
            }
            if (fault == 181)
            {
                // Fault 181 alone waits 150 ms before the stop.
                await Task.Delay(150);
            }
            // StopAsync is called twice, and the check below still requires exit code 0 and owner
            // evidence, so the second call must not disturb the first stop's result.
            await capture.StopAsync();
            await capture.StopAsync();
            // Only fault 182 expects stderr to contain "failed shutdown stage". Every other fault
            // requires stderr to be exactly empty.
            bool expectedOwnerShutdownFault = fault == 182;
            Check(
                capture.ExitCode == 0
                    && capture.OwnerEvidence is not null
                    && (expectedOwnerShutdownFault
                        ? capture.StandardError.Contains("failed shutdown stage")
                        : capture.StandardError == ""),
                "recorder_native_owner_stop_once_no_named_session_fallback_" + fault
            );
            using JsonDocument payload = JsonSerializer.SerializeToDocument(
                capture.OwnerEvidence,
                RecorderJson.Options
            );
            Check(
                payload.RootElement.GetProperty("final_counters").ValueKind == JsonValueKind.Object,
                "recorder_retains_receipt_for_requested_or_natural_stop_" + fault
            );
            if (fault == 184)
            {
                Check(
                    payload.RootElement.GetProperty("final_counters").GetProperty("gpu_retention")
                        .GetProperty("in_window").GetProperty("retained").GetInt32() > 0,
                    "recorder_controller_window_transport_reaches_native_retention"
                );
            }
            SessionWriter.WriteJsonAtomic(
                Path.Combine(root, "recorder-transport-" + fault + ".synthetic.json"),
                new
                {
                    accepted = true,
                    depth = 0,
                    capture_version = capture.CaptureVersion,
                    receipt = capture.OwnerEvidence
                }
            );
        }

        // The preflight runs only when BuildInfo.OwnerProducerSha256 is non-null. Otherwise
        // fullBinaryRejected stays false in the summary.
        bool fullBinaryRejected = false;
        string? ownerProducerSha256 = BuildInfo.OwnerProducerSha256;
        if (ownerProducerSha256 is not null)
        {
            string fullSession = "GarnoRel-" + Guid.NewGuid().ToString("N");
            using var fullPipe = new OwnerEvidencePipe(
                fullSession,
                Environment.ProcessId,
                BuildInfo.OwnerGpuWindowRetention,
                BuildInfo.OwnerAdapterEvidence
            );
            // The producer file is verified against the expected hash before anything launches it.
            DependencyPaths.Verify(DependencyPaths.OwnerProducerPath, ownerProducerSha256);
            var startInfo = new ProcessStartInfo(DependencyPaths.OwnerProducerPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Each argument is added separately through ArgumentList, so no manual quoting is
            // needed. The target pid is this test process, and "--no_track_gpu" is passed.
            foreach (string argument in new[]
                     {
                         "--process_id",
                         Environment.ProcessId.ToString(),
                         "--session_name",
                         fullSession,
                         "--no_track_gpu"
                     })
            {
                startInfo.ArgumentList.Add(argument);
            }
            foreach (KeyValuePair<string, string> variable in fullPipe.EnvironmentValues)
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }
            using Process fullProcess = Process.Start(startInfo)
                ?? throw new IOException("Full producer preflight launch failed");
            Task<string> fullStdout = fullProcess.StandardOutput.ReadToEndAsync();
            Task<string> fullStderr = fullProcess.StandardError.ReadToEndAsync();
            try
            {
                fullPipe.BindHelper(
                    fullProcess,
                    DependencyPaths.OwnerProducerPath,
                    ownerProducerSha256
                );
                // Authentication must succeed first, and only then is the exit code required to be
                // 12.
                await fullPipe.AuthenticateAsync();
                assertions.Add("full_presentmon_binary_authenticated_before_session_creation");
                await WaitAsync(fullProcess);
                Check(
                    fullProcess.ExitCode == 12,
                    "full_presentmon_rejects_disabled_gpu_before_session_creation"
                );
                // Stdout and stderr are awaited here after exit. The startup_events_lost,
                // authenticated_before_session_creation and privilege_mutation_attempted fields
                // are literal values, not measured ones.
                SessionWriter.WriteJsonAtomic(
                    Path.Combine(root, "full-binary-preflight.json"),
                    new
                    {
                        helper_sha256 = ownerProducerSha256,
                        helper_exit_code = fullProcess.ExitCode,
                        startup_stdout = await fullStdout,
                        startup_stderr = await fullStderr,
                        startup_events_lost = 0,
                        authenticated_before_session_creation = true,
                        privilege_mutation_attempted = false,
                        note = "Authenticated --no_track_gpu rejection before native session/privilege path"
                    }
                );
                fullBinaryRejected = true;
            }
            finally
            {
                if (!fullProcess.HasExited)
                {
                    fullProcess.Kill();
                    await fullProcess.WaitForExitAsync();
                }
            }
        }

        // The inventory is read with a null argument, and the artifact records test_override as
        // false alongside the result.
        DxgiInventoryProducer.Result observed = DxgiInventoryProducer.Read(null);
        SessionWriter.WriteJsonAtomic(
            Path.Combine(root, "dxgi-inventory.observed.json"),
            new
            {
                test_override = false,
                method = "CreateDXGIFactory1/EnumAdapters1/GetDesc1",
                fault = 0,
                required_by_owner = false,
                result = observed
            }
        );
        // dxgi_adapters counts the entries in the Adapters array, and
        // full_binary_rejected_before_session is true only if the preflight ran to completion.
        return new
        {
            accepted = true,
            note = "native_pipe_synthetic_and_readonly_dxgi",
            assertions,
            scenarios,
            helper_sha256 = binarySha,
            depth = 0,
            full_binary_rejected_before_session = fullBinaryRejected,
            privilege_mutation_attempted = false,
            dxgi_state = observed.State,
            dxgi_hresult = observed.Hresult,
            dxgi_adapters = observed.Adapters.Length
        };

        // Check throws InvalidOperationException carrying the name, which ends RunAsync. A passing
        // check appends the name, so assertions lists passes in order.
        void Check(bool condition, string name)
        {
            if (!condition)
            {
                throw new InvalidOperationException(name);
            }
            assertions.Add(name);
        }

        // Launch passes the mode and session as two separate arguments and overlays the given
        // entries on the inherited environment. A null result from Process.Start becomes an
        // exception.
        Process Launch(
            string mode,
            string session,
            IReadOnlyDictionary<string, string> environment)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = binary,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            startInfo.ArgumentList.Add(mode);
            startInfo.ArgumentList.Add(session);
            foreach (var variable in environment)
            {
                startInfo.Environment[variable.Key] = variable.Value;
            }
            return Process.Start(startInfo) ?? throw new InvalidOperationException("Peer launch failed");
        }
    }
    /// <summary>
    /// Waits at most 15 seconds for exit. On timeout it kills the process if it is still running
    /// and rethrows the cancellation, so callers fail instead of reading exit codes or output from
    /// a live process.
    /// </summary>
    internal static async Task WaitAsync(Process process)
    {
        using var deadline = new CancellationTokenSource(15000);
        try
        {
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited) process.Kill();
            throw;
        }
    }
}
