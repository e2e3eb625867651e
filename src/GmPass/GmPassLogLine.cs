/*
 * Pairs a severity label with a message for the store's load log.
 */
namespace belvarex.GmPass;

public readonly record struct GmPassLogLine(string Severity, string Message);
