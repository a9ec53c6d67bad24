/*
 * Holds one session's platform, API object and optional MT4 connection details.
 */
using System.Text.Json.Nodes;

internal sealed record SessionHandle(string Platform, object Api, int Mt4Login = 0, string? Mt4Password = null, string? Mt4Host = null, int Mt4Port = 0);
