using CliWrap;
using LibGit2Sharp;

namespace Selravo.Atlas.Infrastructure.Git;

internal static class GitCommandLine
{
    public const string SafeDirectoryOverride = "safe.directory=*";
    /// <summary>
    /// Holds 0 or 1; Interlocked.Exchange on it makes sure only the first caller changes the global
    /// setting.
    /// </summary>
    private static int _ownerValidationDisabled;

    public static string[] WithSafeDirectory(IEnumerable<string> arguments)
    {
        // The "-c" override comes before the caller's arguments because git only reads "-c"
        // options that appear ahead of the subcommand.
        var safeArguments = new List<string> { "-c", SafeDirectoryOverride };
        safeArguments.AddRange(arguments);
        return safeArguments.ToArray();
    }

    public static Command Create(string workingDirectory, IEnumerable<string> arguments)
    {
        return Cli.Wrap("git")
            .WithWorkingDirectory(workingDirectory)
            .WithArguments(WithSafeDirectory(arguments))
            .WithValidation(CommandResultValidation.None);
    }

    /// <summary>
    /// Makes LibGit2Sharp agree with the <c>safe.directory=*</c> override Atlas already puts on every git
    /// subprocess (<see cref="WithSafeDirectory"/>), so a checkout owned by a different user is not refused
    /// (#2031). Process-wide and applied once.
    /// </summary>
    public static void DisableLibGit2OwnerValidation()
    {
        if (Interlocked.Exchange(ref _ownerValidationDisabled, 1) == 1)
        {
            return;
        }

        // This changes a LibGit2Sharp global setting, so every repository opened in the process is
        // affected.
        GlobalSettings.SetOwnerValidation(false);
    }
}
