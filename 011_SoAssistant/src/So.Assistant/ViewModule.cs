/*
 * Module record; sockets match its Type or Id in ViewSocket.Fits.
 */
namespace So.Assistant;

public sealed record ViewModule(string Id, string Name, string Type);
