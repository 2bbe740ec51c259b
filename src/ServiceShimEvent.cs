internal enum ServiceShimEvent
{
    Started,
    StartFailed,
    TimedOut,
    ChildExitedUnexpectedly,
    JobUnavailable,
    LoggingFailed,
    RotationFailed,
    CleanupFailed
}
