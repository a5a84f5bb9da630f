/*
 * Captures one microphone recording at a time into a new WAV file and returns its path once
 * stopped. Start opens the device, writes each captured buffer to the file and reports its peak.
 * StopAsync asks WASAPI to stop and returns a task that completes only after the stopped handler
 * has closed the writer, capture and device, so the file is complete when the path arrives. A lock
 * keeps Start and StopAsync from interleaving, and a non-null _capture marks a recording in
 * progress.
 */
using CalbeRen.Core.Abstractions;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalbeRen.Platform;

// Records the microphone to a 16 kHz mono 16-bit WAV in BaseDir\recordings (WASAPI converts the format).
public sealed class AudioRecorder : IAudioRecorder
{
    private static readonly WaveFormat Format = new(16000, 16, 1);
    private readonly object _gate = new();
    private WasapiCapture? _capture;
    /// <summary>
    /// Completes with the file path or faults with the capture error; StopAsync clears it.
    /// </summary>
    private Task<string>? _finished;

    private static string Folder => Path.Combine(AppPaths.BaseDir, "recordings");

    // The peak of each captured buffer, 0..1, raised on the capture thread.
    public event Action<float>? Level;

    public void Start(string? deviceId)
    {
        lock (_gate)
        {
            if (_capture != null) throw new InvalidOperationException("Already recording.");
            var device = OpenDevice(deviceId);
            var capture = new WasapiCapture(device) { WaveFormat = Format };
            // A UTC time stamp plus a random GUID keeps names unique; CreateDirectory makes the
            // folder when missing and returns it.
            var path = Path.Combine(Directory.CreateDirectory(Folder).FullName, $"rec-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.wav");
            var writer = new WaveFileWriter(path, Format);
            // Continuations run asynchronously, so the awaiting code does not resume inside the
            // stopped handler on the capture thread.
            var finished = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            capture.DataAvailable += (_, e) =>
            {
                // Runs on the capture thread; BytesRecorded bounds the write because the buffer
                // may be larger than the data.
                writer.Write(e.Buffer, 0, e.BytesRecorded);
                Level?.Invoke(Peak(e.Buffer, e.BytesRecorded));
            };
            capture.RecordingStopped += (_, e) =>
            {
                writer.Dispose();
                capture.Dispose();
                device.Dispose();
                // A capture error faults the task, so it surfaces as an exception at the caller's
                // await of StopAsync.
                if (e.Exception != null) finished.TrySetException(e.Exception);
                else finished.TrySetResult(path);
            };
            try
            {
                // If starting fails, everything opened so far is released and the empty file
                // removed before rethrowing.
                capture.StartRecording();
            }
            catch
            {
                writer.Dispose();
                capture.Dispose();
                device.Dispose();
                File.Delete(path);
                throw;
            }
            _capture = capture;
            _finished = finished.Task;
        }
    }

    public Task<string> StopAsync()
    {
        lock (_gate)
        {
            // Returned as a faulted task instead of thrown, so the failure appears at the caller's
            // await.
            if (_capture == null || _finished == null) return Task.FromException<string>(new InvalidOperationException("Not recording."));
            var finished = _finished;
            // The fields are cleared at once, so a new Start may begin while the old capture is
            // still finishing.
            _capture.StopRecording();
            _capture = null;
            _finished = null;
            return finished;
        }
    }

    // At startup nothing is recording, so every file left in the folder was abandoned by a crash.
    public static void SweepAbandonedRecordings()
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var file in Directory.EnumerateFiles(Folder, "*.wav"))
        {
            try { File.Delete(file); }
            catch (Exception ex) { Diag.Log("recordings: couldn't delete " + Path.GetFileName(file) + ": " + ex.Message); }
        }
    }

    // The chosen microphone, or the default one when none is chosen or the chosen one is gone.
    private static MMDevice OpenDevice(string? deviceId)
    {
        using var devices = new MMDeviceEnumerator();
        if (deviceId != null)
        {
            try
            {
                var device = devices.GetDevice(deviceId);
                // A device that exists but is not active falls back to the default endpoint.
                if (device.State == DeviceState.Active) return device;
                device.Dispose();
            }
            catch (Exception ex)
            {
                Diag.Log("recorder: microphone " + deviceId + " unavailable: " + ex.Message);
            }
            Diag.Log("recorder: the chosen microphone is gone, using the default one");
        }
        return devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
    }

    private static float Peak(byte[] buffer, int count)
    {
        int peak = 0;
        // Reads 16-bit little-endian samples two bytes at a time and ignores a trailing odd byte;
        // a sample of -32768 gives 32768 / 32768 = 1, and Min caps the result at 1.
        for (int i = 0; i + 1 < count; i += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
        return Math.Min(1f, peak / 32768f);
    }
}
