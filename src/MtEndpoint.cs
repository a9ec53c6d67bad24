/*
 * Holds a server host and port together with a Source string.
 */
using System.Text.Json.Nodes;

internal sealed record MtEndpoint(string Host, int Port, string Source);
