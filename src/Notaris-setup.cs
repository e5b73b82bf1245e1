/*
 * Keeps setup options in an INI file and runs a fixed sequence of environment checks before setup.
 * AppSetting reads the file once in LoadOrCreate and keeps the values in memory. Every Save
 * rewrites the whole file, and the FTP password is stored encrypted with Windows data protection
 * for the current user. EnvironmentRequirementsChecker.CheckAsync runs its checks in order; when
 * the required .NET SDK is absent, it downloads and silently installs it, then checks again. Each
 * check yields an EnvironmentRequirement, and the report derives from these whether any critical
 * one is unmet.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MySqlConnector;

namespace NotarisSetup;

public sealed class AppSetting
{
    public const string FileName = "notaris-setup.ini";
    public const string DefaultDbUserId = "admin";
    public const string DefaultDbPassword = "<default-db-password>";

    /// <summary>
    /// Extra entropy passed to both Protect and Unprotect. Data protected with other entropy will
    /// not unprotect, so changing this string makes stored FTP passwords unreadable, and
    /// ReadDefaultFtpPassword then returns an empty string.
    /// </summary>
    private static readonly byte[] FtpEntropy = Encoding.UTF8.GetBytes("NotarisSetup.FTP.DefaultPassword.v1");

    public string FilePath { get; }
    public bool UseDefaultCredentials { get; set; } = true;
    /// <summary>
    /// Starts as the uppercase hex SHA-256 of DefaultDbPassword. LoadOrCreate resets it to that
    /// value whenever the file holds anything else.
    /// </summary>
    public string DefaultPasswordHash { get; private set; } = Hash(DefaultDbPassword);
    /// <summary>
    /// Holds the Base64 text of the protected bytes, not the plain password. The INI loader and
    /// Save move it as text, and only ReadDefaultFtpPassword decodes it.
    /// </summary>
    private string DefaultFtpPassword { get; set; } = string.Empty;

    private AppSetting(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>
    /// Creates the directory if needed. When the file is absent, a new one is written with
    /// defaults, so a file always exists on disk after this call.
    /// </summary>
    public static AppSetting LoadOrCreate(string directory)
    {
        Directory.CreateDirectory(directory);
        var settings = new AppSetting(Path.Combine(directory, FileName));

        if (!File.Exists(settings.FilePath))
        {
            settings.Save();
            return settings;
        }

        // Tracks the current section. Keys that appear before any section header get an empty
        // section and match none of the branches below.
        var section = string.Empty;

        foreach (var rawLine in File.ReadAllLines(settings.FilePath))
        {
            var line = rawLine.Trim();

            if (string.IsNullOrWhiteSpace(line) || line.StartsWith(';') || line.StartsWith('#'))
            {
                continue;
            }

            // Trim strips every leading and trailing bracket, so a header written as [[FTP]] also
            // yields FTP.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line.Trim('[', ']');
                continue;
            }

            // Splitting into at most two parts keeps any '=' inside the value, which the Base64
            // padding of the FTP password needs. Lines without '=' are skipped.
            var parts = line.Split('=', 2);

            if (parts.Length != 2)
            {
                continue;
            }

            var key = parts[0].Trim();
            var value = parts[1].Trim();

            // Keys match case-insensitively, and a repeated key keeps its last value. A value that
            // does not parse as a boolean leaves the default of true.
            if (section.Equals("NotarisSetup", StringComparison.OrdinalIgnoreCase) &&
                key.Equals(nameof(UseDefaultCredentials), StringComparison.OrdinalIgnoreCase) &&
                bool.TryParse(value, out var useDefaultCredentials))
            {
                settings.UseDefaultCredentials = useDefaultCredentials;
            }
            else if (section.Equals("NotarisSetup", StringComparison.OrdinalIgnoreCase) &&
                     key.Equals(nameof(DefaultPasswordHash), StringComparison.OrdinalIgnoreCase) &&
                     !string.IsNullOrWhiteSpace(value))
            {
                settings.DefaultPasswordHash = value;
            }
            else if (section.Equals("FTP", StringComparison.OrdinalIgnoreCase) &&
                     key.Equals("DefaultPassword", StringComparison.OrdinalIgnoreCase))
            {
                settings.DefaultFtpPassword = value;
            }
        }

        // The comparison ignores case because Convert.ToHexString yields uppercase while the file
        // may hold lowercase. Any other stored hash is replaced and the file is rewritten.
        if (!settings.DefaultPasswordHash.Equals(Hash(DefaultDbPassword), StringComparison.OrdinalIgnoreCase))
        {
            settings.DefaultPasswordHash = Hash(DefaultDbPassword);
            settings.Save();
        }

        return settings;
    }

    /// <summary>
    /// Builds the file only from in-memory values, so comments, unknown keys and other sections in
    /// the existing file are lost on each save.
    /// </summary>
    public void Save()
    {
        var builder = new StringBuilder();
        builder.AppendLine("[NotarisSetup]");
        builder.AppendLine($"{nameof(UseDefaultCredentials)}={UseDefaultCredentials}");
        builder.AppendLine($"{nameof(DefaultPasswordHash)}={DefaultPasswordHash}");
        builder.AppendLine();
        builder.AppendLine("[FTP]");
        builder.AppendLine($"DefaultPassword={DefaultFtpPassword}");

        File.WriteAllText(FilePath, builder.ToString());
    }

    /// <summary>
    /// Returns an empty string both when nothing is stored and when decoding fails, for example on
    /// bad Base64 or data protected under another Windows user. Callers cannot tell these cases
    /// apart.
    /// </summary>
    public string ReadDefaultFtpPassword()
    {
        if (string.IsNullOrWhiteSpace(DefaultFtpPassword))
        {
            return string.Empty;
        }

        try
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(DefaultFtpPassword), FtpEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return string.Empty;
        }
    }

    public void SaveDefaultFtpPassword(string password)
    {
        // A null or empty password clears the stored value rather than protecting an empty string.
        if (string.IsNullOrEmpty(password))
        {
            DefaultFtpPassword = string.Empty;
            Save();
            return;
        }

        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), FtpEntropy, DataProtectionScope.CurrentUser);
        DefaultFtpPassword = Convert.ToBase64String(data);
        Save();
    }

    /// <summary>
    /// Produces the uppercase hexadecimal SHA-256 of the UTF-8 bytes, always 64 characters long.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

public sealed class EnvironmentRequirementsChecker
{
    public const string DotNetSdkVersion = "10.0.301";
    public const string DotNetSdkX64DownloadUrl = "https://downloads.example/notaris/net/dotnet-sdk-10.0.301-win-x64.exe";
    public const string DotNetSdkArm64DownloadUrl = "https://downloads.example/notaris/net/dotnet-sdk-10.0.301-win-arm64.exe";

    private const string NotarisDirectory = @"C:\Notaris";
    private const string RepertoriumIniPath = @"C:\Notaris\repertorium.ini";

    /// <summary>
    /// The checks run one after another in this order. The .NET step may download and install the
    /// SDK, so this call can take many minutes; reportProgress receives status text only for those
    /// download and install steps.
    /// </summary>
    public async Task<EnvironmentRequirementsReport> CheckAsync(Action<string>? reportProgress = null)
    {
        var requirements = new List<EnvironmentRequirement>
        {
            CheckWindows()
        };

        requirements.Add(await CheckDotNet10Async(reportProgress));
        requirements.Add(CheckNotarisDirectory());
        requirements.Add(CheckRepertoriumIni());
        requirements.Add(await CheckMariaDbServiceAsync());

        return new EnvironmentRequirementsReport
        {
            Requirements = requirements
        };
    }

    private static EnvironmentRequirement CheckWindows()
    {
        var isWindows = OperatingSystem.IsWindows();

        return new EnvironmentRequirement
        {
            Name = "Windows",
            IsSatisfied = isWindows,
            IsCritical = true,
            Message = isWindows ? "System Windows wykryty." : "Aplikacja wymaga systemu Windows."
        };
    }

    private static async Task<EnvironmentRequirement> CheckDotNet10Async(Action<string>? reportProgress)
    {
        if (!OperatingSystem.IsWindows())
        {
            return CreateDotNetRequirement(false, "Sprawdzenie .NET dostępne tylko w Windows.");
        }

        var architecture = GetArchitectureName();
        // Any architecture other than Arm64, x86 included, selects the x64 installer, matching
        // GetArchitectureName.
        var downloadUrl = architecture == "x64"
            ? DotNetSdkX64DownloadUrl
            : DotNetSdkArm64DownloadUrl;

        if (await HasRequiredDotNetSdkAsync())
        {
            return CreateDotNetRequirement(true, $"Wykryto wymagany zestaw .NET SDK {DotNetSdkVersion}.");
        }

        try
        {
            var installerPath = Path.Combine(Path.GetTempPath(), $"dotnet-sdk-{DotNetSdkVersion}-win-{architecture}.exe");
            // Removes an installer left over from an earlier run. File.Delete does not throw when
            // the file is absent.
            File.Delete(installerPath);

            reportProgress?.Invoke($"Pobieranie .NET SDK {DotNetSdkVersion}.");
            await DownloadFileAsync(downloadUrl, installerPath);

            reportProgress?.Invoke($"Instalowanie .NET SDK {DotNetSdkVersion}.");

            var installExitCode = await RunDotNetInstallerAsync(installerPath);

            // Exit code 3010 is the Windows installer result for success with a restart required,
            // so it counts as installed. The SDK list is still checked again afterwards.
            if (installExitCode is not (0 or 3010))
            {
                return CreateDotNetRequirement(false, $"Instalator .NET SDK 10 zakończył działanie z kodem {installExitCode}.", downloadUrl);
            }

            if (!await HasRequiredDotNetSdkAsync())
            {
                return CreateDotNetRequirement(false, $"Wymagany zestaw .NET SDK {DotNetSdkVersion} nie jest dostępny po instalacji.", downloadUrl);
            }

            return CreateDotNetRequirement(true, $"Zainstalowano .NET SDK {DotNetSdkVersion}.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or InvalidDataException or TaskCanceledException)
        {
            return CreateDotNetRequirement(false, $"Instalacja .NET nie powiodła się: {ex.Message}", downloadUrl);
        }
    }

    /// <summary>
    /// DownloadUrl is cleared on success, so only unmet results carry a download link.
    /// </summary>
    private static EnvironmentRequirement CreateDotNetRequirement(bool isSatisfied, string message, string? downloadUrl = null) => new()
    {
        Name = $".NET SDK {DotNetSdkVersion}",
        IsSatisfied = isSatisfied,
        IsCritical = true,
        Message = message,
        DownloadUrl = isSatisfied ? null : downloadUrl
    };

    private static string GetArchitectureName()
        => RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    private static async Task<bool> HasRequiredDotNetSdkAsync()
    {
        // If the dotnet host cannot start, RunProcessAsync returns -1, which counts here as no
        // SDK.
        var (exitCode, output) = await RunProcessAsync(GetDotNetHostPath(), "--list-sdks");

        if (exitCode != 0)
        {
            return false;
        }

        // Each line of the SDK list starts with the version, followed by a space and the install
        // path. The trailing space in the prefix keeps a version such as 10.0.3010 from matching
        // 10.0.301.
        return output
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(sdk => sdk.StartsWith($"{DotNetSdkVersion} ", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetDotNetHostPath()
    {
        var expectedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "dotnet.exe");
        // Falls back to the bare name, so the process start resolves dotnet through PATH.
        return File.Exists(expectedPath) ? expectedPath : "dotnet";
    }

    private static async Task DownloadFileAsync(string downloadUrl, string destinationPath)
    {
        // ResponseHeadersRead lets the body stream straight to disk instead of buffering the whole
        // installer in memory.
        using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using var response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Both streams are closed at the end of this block, before the file is reopened, so the
        // signature check reads the completed file.
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var destination = File.Create(destinationPath))
        {
            await source.CopyToAsync(destination);
        }

        await using var installer = File.OpenRead(destinationPath);

        // Windows executables begin with the bytes 'M' and 'Z'. A file shorter than two bytes or
        // an HTML error page fails here, and CheckDotNet10Async catches the resulting
        // InvalidOperationException.
        if (installer.Length < 2 || installer.ReadByte() != 'M' || installer.ReadByte() != 'Z')
        {
            throw new InvalidOperationException("Pobrany plik nie jest prawidłowym plikiem wykonywalnym Windows.");
        }
    }

    private static async Task<int> RunDotNetInstallerAsync(string installerPath)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        // ArgumentList passes each switch as a separate argument: a silent install with no user
        // interface and no automatic reboot.
        process.StartInfo.ArgumentList.Add("/install");
        process.StartInfo.ArgumentList.Add("/quiet");
        process.StartInfo.ArgumentList.Add("/norestart");

        if (!process.Start())
        {
            throw new InvalidOperationException("Nie udało się uruchomić instalatora .NET SDK.");
        }

        // No output is redirected here, so nothing has to be drained while waiting for the
        // installer to exit.
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static EnvironmentRequirement CheckNotarisDirectory()
    {
        // A missing directory or ini file is non-critical. It appears in MissingRequirements but
        // does not set HasMissingCriticalRequirements.
        var exists = Directory.Exists(NotarisDirectory);

        return new EnvironmentRequirement
        {
            Name = @"Katalog Notaris",
            IsSatisfied = exists,
            IsCritical = false,
            Message = exists ? @"Wykryto katalog C:\Notaris." : @"Nie znaleziono katalogu C:\Notaris."
        };
    }

    private static EnvironmentRequirement CheckRepertoriumIni()
    {
        var exists = File.Exists(RepertoriumIniPath);

        return new EnvironmentRequirement
        {
            Name = "repertorium.ini",
            IsSatisfied = exists,
            IsCritical = false,
            Message = exists ? @"Wykryto plik C:\Notaris\repertorium.ini." : @"Nie znaleziono pliku C:\Notaris\repertorium.ini."
        };
    }

    private static async Task<EnvironmentRequirement> CheckMariaDbServiceAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return new EnvironmentRequirement
            {
                Name = "MySQL5-MariaDB",
                IsSatisfied = false,
                IsCritical = true,
                Message = "Nie można sprawdzić usługi DB poza systemem Windows."
            };
        }

        // sc query exits with 0 when the service exists, whether or not it is running, so a
        // stopped service still satisfies this check.
        var result = await RunProcessAsync("sc.exe", "query \"MySQL5-MariaDB\"");

        return new EnvironmentRequirement
        {
            Name = "MySQL5-MariaDB",
            IsSatisfied = result.exitCode == 0,
            IsCritical = true,
            Message = result.exitCode == 0 ? "Wykryto usługę MySQL5-MariaDB." : "Nie znaleziono usługi MySQL5-MariaDB. Zainstaluj lokalny serwer DB Notaris."
        };
    }

    private static async Task<(int exitCode, string output)> RunProcessAsync(string fileName, string arguments)
    {
        try
        {
            // Standard output and standard error are collected into this one buffer in the order
            // their lines arrive.
            var output = new StringBuilder();
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }
            };

            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    output.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is not null)
                {
                    output.AppendLine(e.Data);
                }
            };

            process.Start();
            // Asynchronous reading starts right after Start, so a full pipe cannot block the child
            // process. WaitForExitAsync also waits for these redirected streams to end, so the
            // buffer is complete when it is read.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();

            return (process.ExitCode, output.ToString());
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return (-1, ex.Message);
        }
    }
}

public sealed class EnvironmentRequirementsReport
{
    public IReadOnlyList<EnvironmentRequirement> Requirements { get; init; } = Array.Empty<EnvironmentRequirement>();
    /// <summary>
    /// Only requirements marked critical decide this. An empty list reports nothing missing.
    /// </summary>
    public bool HasMissingCriticalRequirements => Requirements.Any(requirement => requirement.IsCritical && !requirement.IsSatisfied);
    public IEnumerable<EnvironmentRequirement> MissingRequirements => Requirements.Where(requirement => !requirement.IsSatisfied);
}

public sealed class EnvironmentRequirement
{
    public string Name { get; init; } = string.Empty;
    public bool IsSatisfied { get; init; }
    public bool IsCritical { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Only the .NET SDK check sets this, and only when a download or install attempt fails.
    /// </summary>
    public string? DownloadUrl { get; init; }
}
