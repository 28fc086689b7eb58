/*
 * Each test runs Host.exe under mono in its own process against copies of the host, template and
 * library in a random temp folder, then checks the exit code, the combined output and whether the
 * proxy dll exists beside the library. The constructor copies the three files from the working
 * directory, and Dispose deletes the whole tree. A test must call Run before TouchTemplate,
 * because the template's time is set relative to the proxy's.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each case runs the host stand-in in a fresh process, since the static constructor runs once.
public class SubassemblyTests : IDisposable
{
    readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string host, library, template, proxy;

    public SubassemblyTests()
    {
        host = Directory.CreateDirectory(Path.Combine(root, "host")).FullName;
        library = Directory.CreateDirectory(Path.Combine(root, "library")).FullName;
        template = Path.Combine(host, "ProxyDllTemplate.tpl");
        proxy = Path.Combine(library, "c4a9477fc949451894f4a562f332cb3b_Proxy.dll");
        foreach (string file in new[] { "host/Host.exe", "host/ProxyDllTemplate.tpl", "library/Plataforma_doble_rail.dll" })
            File.Copy(Path.GetFileName(file), Path.Combine(root, file));
    }

    public void Dispose() => Directory.Delete(root, true);

    (int code, string output) Run()
    {
        var start = new ProcessStartInfo("mono", $"\"{host}/Host.exe\" \"{library}/Plataforma_doble_rail.dll\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(start))
        {
            // Stderr is read asynchronously while stdout is read to its end, so neither pipe can
            // fill and block the child; the stderr text is appended after stdout.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    /// <summary>
    /// With -1 the template is one minute older than the proxy; with 1 it is one minute newer.
    /// </summary>
    void TouchTemplate(int minutesAfterProxy) => File.SetLastWriteTime(template, File.GetLastWriteTime(proxy).AddMinutes(minutesAfterProxy));

    [Fact]
    public void FirstUseCompilesTheProxyBesideTheLibraryAndForwardsEachCall()
    {
        var (code, output) = Run();
        Assert.Equal(0, code);
        // Trim drops the final newline so Split yields no empty entry; each line, minus the fixed
        // suffix, must match the host's call order.
        Assert.Equal(new[] { "GetLogicalNames", "GetInputParameters", "GetOutputParameters", "Draw" },
            Array.ConvertAll(output.Trim().Split('\n'), line => line.Replace(" Plataforma_doble_rail c4a9477fc949451894f4a562f332cb3b 13.5.131.0", "")));
        Assert.True(File.Exists(proxy));
    }

    [Fact]
    public void TheProxyIsReusedUntilTheTemplateIsNewerOrWithoutOne()
    {
        Run();
        // A rebuilt proxy would print "Edited" where it printed "Draw".
        File.WriteAllText(template, File.ReadAllText(template).Replace("Say(\"Draw\")", "Say(\"Edited\")"));
        TouchTemplate(-1);
        Assert.DoesNotContain("Edited", Run().output);
        TouchTemplate(1);
        Assert.Contains("Edited", Run().output);
        // "Edited" still appears afterwards, so the existing proxy is used without a template.
        File.Delete(template);
        Assert.Contains("Edited", Run().output);
    }

    [Fact]
    public void ATemplateThatDoesNotCompileFailsAndTheOldProxyIsGone()
    {
        Run();
        File.WriteAllText(template, "not C#");
        TouchTemplate(1);
        var (code, output) = Run();
        Assert.NotEqual(0, code);
        Assert.Contains("Failed to compile assembly from source!", output);
        Assert.False(File.Exists(proxy));
    }
}
