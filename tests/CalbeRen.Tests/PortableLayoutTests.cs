/*
 * Checks how PortableLayout reads an unpacked portable folder. It finds the payload root, tells
 * the launcher layout (a launcher next to app/CalbeRen.exe) from the legacy layout (the app at the
 * top), and picks which launcher file to write. Touch creates empty files, with their folders,
 * under a temporary directory that is new for each test.
 */
using CalbeRen.Core.Update;

namespace CalbeRen.Tests;

public sealed class PortableLayoutTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calberen-layout-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Touch(params string[] parts)
    {
        // The collection expression puts the temp directory first in the path parts passed to
        // Path.Combine.
        var path = Path.Combine([_dir, .. parts]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void Launcher_layout_inside_one_wrapping_folder_is_found_with_its_launcher()
    {
        var launcher = Touch("CalbeRen-2.0", "Start CalbeRen.exe");
        Touch("CalbeRen-2.0", "app", "CalbeRen.exe");
        var root = Path.Combine(_dir, "CalbeRen-2.0");

        // A single wrapping folder holding the launcher layout becomes the payload root.
        Assert.Equal(root, PortableLayout.ResolvePayloadRoot(_dir));
        Assert.True(PortableLayout.HasLauncherLayout(root));
        Assert.Equal(launcher, PortableLayout.FindPackagedLauncher(root));
    }

    [Fact]
    public void Legacy_layout_is_the_root_itself_without_a_launcher()
    {
        Touch("CalbeRen.exe");
        Touch("createdump.exe");
        Touch("runtimes", "win-x64", "native.dll");

        // When CalbeRen.exe sits at the top level, the root is the directory itself.
        Assert.Equal(_dir, PortableLayout.ResolvePayloadRoot(_dir));
        Assert.False(PortableLayout.HasLauncherLayout(_dir));
    }

    [Fact]
    public void Incomplete_payloads_resolve_to_null()
    {
        // The app folder lacks CalbeRen.exe, so even with a launcher present there is no payload.
        Touch("wrap", "app", "readme.txt");
        Touch("wrap", "Start CalbeRen.exe");
        Assert.Null(PortableLayout.ResolvePayloadRoot(_dir));

        Touch("second", "CalbeRen.exe"); // two folders: neither counts as the one wrapping folder
        Assert.Null(PortableLayout.ResolvePayloadRoot(_dir));
    }

    [Fact]
    public void Launcher_target_is_the_same_name_else_the_only_exe_else_a_new_file()
    {
        var root = Path.Combine(_dir, "portable");
        Directory.CreateDirectory(root);
        // With no exe present, the result is a new path under the requested name.
        Assert.Equal(Path.Combine(root, "Start.exe"), PortableLayout.ResolveLauncherTarget(root, "Start.exe"));

        var old = Touch("portable", "Old Launcher.exe");
        // The only exe present is taken as the launcher, whatever its name.
        Assert.Equal(old, PortableLayout.ResolveLauncherTarget(root, "Start.exe"));

        var same = Touch("portable", "Start.exe");
        // A file with the requested name wins over any other exe.
        Assert.Equal(same, PortableLayout.ResolveLauncherTarget(root, "Start.exe"));

        File.Delete(same);
        Touch("portable", "Other.exe");
        // Once two exes exist and neither has the requested name, neither is chosen and a new path
        // is returned.
        Assert.Equal(Path.Combine(root, "Start.exe"), PortableLayout.ResolveLauncherTarget(root, "Start.exe"));
    }
}
