using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalbeRen.Platform;

// A capture device: Number is its old WinMM index (-1 when it has none), Id its endpoint id.
public sealed record AudioDevice(int Number, string? Id, string Name);

public static class AudioDevices
{
    // The active microphones. WinMM names are the endpoint names cut to 31 characters, which is
    // how each endpoint finds its old index.
    public static IReadOnlyList<AudioDevice> List()
    {
        var winmm = Enumerable.Range(0, WaveInEvent.DeviceCount)
            .Select(n => (Number: n, Name: WaveInEvent.GetCapabilities(n).ProductName)).ToList();
        using var devices = new MMDeviceEnumerator();
        var list = new List<AudioDevice>();
        foreach (var endpoint in devices.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (endpoint)
            {
                var name = endpoint.FriendlyName;
                var match = winmm.FindIndex(w => name.StartsWith(w.Name, StringComparison.OrdinalIgnoreCase));
                var number = match >= 0 ? winmm[match].Number : -1;
                if (match >= 0) winmm.RemoveAt(match);
                list.Add(new AudioDevice(number, endpoint.ID, name));
            }
        }
        return list;
    }
}
