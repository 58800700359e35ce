/*
 * Lists kinds of control errors as bare enum values, with no attached text or behavior.
 */
namespace HoopConnect.Core;

public enum ControlErrorKind
{
    InvalidRequest,
    NoProfile,
    SelectionChanged,
    UnsupportedImport,
    ServiceUnavailable,
    InstallFailed,
    ResourcesMissing,
    RuntimeFailed,
    AutoStartUnavailable,
    AutoStartFailed,
}
