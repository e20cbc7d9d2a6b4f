/*
 * Runs the built program as a child process, with NDI_SOURCES_FILE set to a given path or left
 * unset, and checks its JSON output, error text and exit code. Run returns all three, and the
 * tests cover a readable sources file and two failure paths.
 */
using System.Diagnostics;
using Xunit;

namespace NdiDiscovery.Tests;

public class ProgramTests
{
    // Starts the program as users do, beside the NDI runtime stand-in in the test output folder.
    static (string stdout, string stderr, int exitCode) Run(string sourcesFile)
    {
        var start = new ProcessStartInfo("dotnet", "NdiDiscovery.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Clears any inherited value, so passing null really runs without the variable.
        start.Environment.Remove("NDI_SOURCES_FILE");
        if (sourcesFile != null)
            start.Environment["NDI_SOURCES_FILE"] = sourcesFile;
        using var process = Process.Start(start);
        // Reads stderr asynchronously while stdout is read, so neither full pipe can block the
        // child.
        var stderr = process.StandardError.ReadToEndAsync();
        string stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (stdout.Trim(), stderr.Result, process.ExitCode);
    }

    [Fact]
    public void PrintsNamedSourcesAsJson()
    {
        string file = Path.GetTempFileName();
        // Expected output: "Camera 2" gets an empty address, and the line starting with a tab adds
        // no entry.
        File.WriteAllText(file, "Camera 1\t127.0.0.1:5961\nCamera 2\n\t127.0.0.1:5962\n");

        var (stdout, _, exitCode) = Run(file);

        Assert.Equal("[{\"name\":\"Camera 1\",\"urlAddress\":\"127.0.0.1:5961\"},"
            + "{\"name\":\"Camera 2\",\"urlAddress\":\"\"}]", stdout);
        Assert.Equal(0, exitCode);
    }

    [Fact]
    public void PrintsEmptyListWhenNdiFails()
    {
        var (stdout, stderr, _) = Run(null);
        Assert.Contains("Failed to initialize NDI SDK", stderr);
        Assert.Equal("[]", stdout);

        (stdout, stderr, _) = Run(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
        Assert.Contains("Failed to create NDI finder", stderr);
        Assert.Equal("[]", stdout);
    }
}
