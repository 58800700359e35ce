/*
 * Sorts node errors into two kinds: invalid or unsupported.
 */
namespace HoopConnect.Core;

public enum NodeErrorKind { Invalid, Unsupported }
