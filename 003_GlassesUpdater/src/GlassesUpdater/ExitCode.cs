namespace GlassesUpdater;

/// <summary>
/// The process exit code: the whole result channel of a run. Success is 0; every other member has
/// its own fixed number, which callers depend on and which must not change.
/// </summary>
public enum ExitCode
{
    Success = 0,
    InvalidArguments = 1,
    BadArguments = 2,
    SelfTestPassed = 3,
    UnexpectedError = 4,
    NoDevice = 5,
    BootloaderState = 6,
    NoUpdateNeeded = 7,
    BundleInvalid = 8,
    VersionGuardRefused = 9,
    DryRunCompleted = 10,
    OtaFailed = 11,
    Timeout = 12,
}
