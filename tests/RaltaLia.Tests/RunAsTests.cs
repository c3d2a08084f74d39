using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace RaltaLia.Tests
{
    public class RunAsTests
    {
        // Starts the built program as its own process, as a user runs it
        static (string Output, int ExitCode) Run(string lang, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RaltaLia.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.Environment["LANG"] = lang;
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode);
        }

        [Fact]
        public void FewerThanThreeArgumentsPrintUsageInTheCulturesLanguage()
        {
            var (english, englishExit) = Run("en_US.UTF-8", "alice", "secret");
            Assert.Equal(0, englishExit);
            Assert.Contains("Usage: RunAs [/e] <username> <password> <command> [arguments...]\n", english);
            Assert.Contains("encrypted", english);
            Assert.DoesNotContain("\\n", english);

            var (japanese, japaneseExit) = Run("ja_JP.UTF-8");
            Assert.Equal(0, japaneseExit);
            Assert.Contains("使い方: RunAs [/e]", japanese);
            Assert.Contains("暗号化", japanese);
            Assert.DoesNotContain("Usage", japanese);
            Assert.DoesNotContain("\\n", japanese);
        }
    }
}
