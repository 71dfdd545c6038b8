/*
 * Shared result of an action: success, title, message, optional freed megabytes.
 */
namespace MemoryForgeUltimate.Services;

public sealed record ActionResult(bool Success, string Title, string Message, long FreedMb = 0);
