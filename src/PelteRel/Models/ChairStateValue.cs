/*
 * Holds whether each leg is up, plus a raw mode byte.
 */
namespace PelteRel.Models;

internal sealed record ChairStateValue(bool LeftLegUp, bool RightLegUp, byte Mode);
