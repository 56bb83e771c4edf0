/*
 * The reply to the seed, reseed and delete commands: it only signals that the operation finished.
 */
namespace RenleTra.Optimizely.ContentSeeder.Application;

public sealed record OperationCompleted;
