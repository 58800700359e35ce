/*
 * Declares an exception that carries only a message, for profile access failures.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HoopConnect.Core;

public sealed class ProfileAccessException(string message) : Exception(message);
