/*
 * Two choices for the home screen's secondary action: recheck, or verify.
 */
namespace HoopConnect.Core;

public enum HomeSecondaryAction
{
    Recheck,
    Verify,
}
