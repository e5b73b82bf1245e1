/*
 * xUnit tests for settings persistence and the environment check. Each settings test uses a fresh
 * GUID-named directory under the temp folder, so it starts with no ini file. One test takes its
 * expected hash from a freshly created file, then checks that a file holding a different value is
 * corrected on load. The checker test expects all five requirements to fail off Windows. The
 * report test builds a report by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NotarisSetup;
using Xunit;

namespace NotarisSetup.Tests
{
    public class NotarisSetupTests
    {
        /// <summary>
        /// The N format gives a unique folder name with no dashes. The folder is not created here,
        /// so these tests rely on LoadOrCreate to create it.
        /// </summary>
        private static string NewTempDirectory() => Path.Combine(Path.GetTempPath(), "NotarisSetup.Tests", Guid.NewGuid().ToString("N"));

        [Fact]
        public void LoadOrCreate_CreatesIniWithDefaults()
        {
            var settings = AppSetting.LoadOrCreate(NewTempDirectory());

            // Reads the file back from disk to prove LoadOrCreate wrote it, rather than only
            // returning defaults.
            var lines = File.ReadAllLines(settings.FilePath);
            Assert.Equal(AppSetting.FileName, Path.GetFileName(settings.FilePath));
            Assert.True(settings.UseDefaultCredentials);
            Assert.Contains("[NotarisSetup]", lines);
            Assert.Contains("UseDefaultCredentials=True", lines);
            Assert.Contains($"DefaultPasswordHash={settings.DefaultPasswordHash}", lines);
            Assert.Contains("[FTP]", lines);
        }

        [Fact]
        public void LoadOrCreate_ReadsExistingIniAndRewritesWrongHash()
        {
            // The hash from a default file in a different directory is the reference, so it must
            // not depend on the directory.
            var expectedHash = AppSetting.LoadOrCreate(NewTempDirectory()).DefaultPasswordHash;
            var directory = NewTempDirectory();
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, AppSetting.FileName);
            // The ; and # comment lines, the spaces around = and the empty value check that the
            // parser tolerates them.
            File.WriteAllLines(path, new[]
            {
                "; komentarz",
                "# komentarz",
                "[NotarisSetup]",
                "UseDefaultCredentials = False",
                "DefaultPasswordHash=0000",
                "[FTP]",
                "DefaultPassword="
            });

            var settings = AppSetting.LoadOrCreate(directory);

            Assert.False(settings.UseDefaultCredentials);
            // The loaded hash is replaced by the expected one instead of keeping the value from
            // the file.
            Assert.Equal(expectedHash, settings.DefaultPasswordHash);
            var lines = File.ReadAllLines(path);
            // After loading, the file has been rewritten in normalized form without spaces around
            // =.
            Assert.Contains("UseDefaultCredentials=False", lines);
            Assert.Contains($"DefaultPasswordHash={expectedHash}", lines);
        }

        [Fact]
        public async Task CheckAsync_OffWindows_ReportsAllFiveRequirementsMissing()
        {
            // No progress callback is passed, so that parameter must be optional.
            var report = await new EnvironmentRequirementsChecker().CheckAsync();

            // Names and messages are compared in order, fixing the sequence in which the
            // requirements are reported.
            Assert.Equal(
                new[] { "Windows", ".NET SDK 10.0.301", "Katalog Notaris", "repertorium.ini", "MySQL5-MariaDB" },
                report.Requirements.Select(requirement => requirement.Name));
            Assert.Equal(
                new[]
                {
                    "Aplikacja wymaga systemu Windows.",
                    "Sprawdzenie .NET dostępne tylko w Windows.",
                    @"Nie znaleziono katalogu C:\Notaris.",
                    @"Nie znaleziono pliku C:\Notaris\repertorium.ini.",
                    "Nie można sprawdzić usługi DB poza systemem Windows."
                },
                report.Requirements.Select(requirement => requirement.Message));
            Assert.Equal(5, report.MissingRequirements.Count());
            Assert.True(report.HasMissingCriticalRequirements);
        }

        [Fact]
        public void Report_OnlyNonCriticalMissing_HasNoMissingCriticalRequirements()
        {
            // Built directly, without the checker, to test only the report's derived properties.
            var report = new EnvironmentRequirementsReport
            {
                Requirements = new[]
                {
                    new EnvironmentRequirement { Name = "Windows", IsSatisfied = true, IsCritical = true },
                    new EnvironmentRequirement { Name = "repertorium.ini", IsSatisfied = false, IsCritical = false }
                }
            };

            // The satisfied critical entry does not count, and a missing non-critical one alone
            // does not set the flag.
            Assert.False(report.HasMissingCriticalRequirements);
            Assert.Equal(new[] { "repertorium.ini" }, report.MissingRequirements.Select(requirement => requirement.Name));
        }
    }
}
