/*
 * Runs the built RunAs program end to end and tests its Symmetrical cipher. Each RunAs test goes
 * through Run, which makes a fresh temporary folder, writes a two-entry account list into it,
 * points RUNAS_ACCOUNTS at that list, and starts RaltaLia.dll under dotnet with the given LANG and
 * arguments. The tests then check the output and exit code for usage text, plain and encrypted
 * passwords, and a wrong password.
 */
using System;
using System.Diagnostics;
using System.IO;
using BribeRo;
using Xunit;

namespace RaltaLia.Tests
{
    public class RunAsTests
    {
        // Starts the built program as its own process in a new folder holding its account list, as a user runs it
        static (string Output, int ExitCode, string Directory) Run(string lang, params string[] args)
        {
            // A new folder per call lets the pwd check compare the output with this exact path.
            var directory = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(directory, "accounts"), "alice:wonderland\nbob:turtle1\n");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = directory };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RaltaLia.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            // LANG picks the usage language that the English and Japanese checks expect.
            start.Environment["LANG"] = lang;
            start.Environment["RUNAS_ACCOUNTS"] = Path.Combine(directory, "accounts");
            using var process = Process.Start(start)!;
            // Output is read to the end before waiting, so a child that fills the pipe can't block
            // both processes.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (output, process.ExitCode, directory);
        }

        [Fact]
        public void FewerThanThreeArgumentsPrintUsageInTheCulturesLanguage()
        {
            // Two arguments are fewer than three, so usage is printed with exit code 0. The
            // literal "\n" check requires escapes to become real line breaks.
            var (english, englishExit, _) = Run("en_US.UTF-8", "alice", "secret");
            Assert.Equal(0, englishExit);
            Assert.Contains("Usage: RunAs [/e] <username> <password> <command> [arguments...]\n", english);
            Assert.Contains("encrypted", english);
            Assert.DoesNotContain("\\n", english);

            // No arguments at all also print usage, here in Japanese with no English left in it.
            var (japanese, japaneseExit, _) = Run("ja_JP.UTF-8");
            Assert.Equal(0, japaneseExit);
            Assert.Contains("使い方: RunAs [/e]", japanese);
            Assert.Contains("暗号化", japanese);
            Assert.DoesNotContain("Usage", japanese);
            Assert.DoesNotContain("\\n", japanese);
        }

        [Fact]
        public void PlainPasswordRunsTheCommandAsTheUserInTheCurrentFolder()
        {
            // The expected "alice" and folder lines show a shell expands $USERNAME and runs pwd
            // after &&.
            var (output, exitCode, directory) = Run("en_US.UTF-8", "alice", "wonderland", "echo", "$USERNAME", "&&", "pwd");
            Assert.Equal(0, exitCode);
            Assert.Equal($"alice\n{directory}\n", output);

            // Switches of the command stay on its command line
            Assert.Equal("/c ran\n", Run("en_US.UTF-8", "alice", "wonderland", "echo", "/c", "ran").Output);

            // A wrong password must give a nonzero exit and the text 1326, and the command must
            // not run.
            var (failure, failureExit, _) = Run("en_US.UTF-8", "alice", "wrong", "echo", "ran");
            Assert.NotEqual(0, failureExit);
            Assert.Contains("1326", failure);
            Assert.DoesNotContain("ran\n", failure);
        }

        [Fact]
        public void EncryptedPasswordRunsTheCommand()
        {
            // The /e flag makes the program decrypt the password with the same key used here.
            var password = Symmetrical.EncryptString("wonderland", "SHARED_KEY_PLACEHOLDER");
            Assert.Equal("ran\n", Run("en_US.UTF-8", "/e", "alice", password, "echo", "ran").Output);
            // Base64 may begin with a slash: "turtle1" under the shared key
            Assert.Equal("ran\n", Run("en_US.UTF-8", "/e", "bob", "/MCs5p+ku6Y=", "echo", "ran").Output);
        }
    }

    public class SymmetricalTests
    {
        [Fact]
        public void DecryptsUnderKeysLongerAndShorterThanEightBytes()
        {
            // One fixed ciphertext under a 13-byte key, then a round trip under a 5-byte key.
            Assert.Equal("Hello, 世界", Symmetrical.DecryptString("qmUn7cDpwBLjmkmXUSaSfA==", "a longer key!"));
            Assert.Equal("Hello, 世界", Symmetrical.DecryptString(Symmetrical.EncryptString("Hello, 世界", "short"), "short"));
        }
    }
}
