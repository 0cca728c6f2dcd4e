/*
 * Firmware-update progress as nested record states, each case carrying only its own data: target
 * CPU, progress, flash pages or error message.
 */
namespace PelteRel.Models;

internal abstract record OtaState
{
    public sealed record Idle : OtaState;
    public sealed record Preparing(string Cpu) : OtaState;
    public sealed record Transferring(string Cpu, double Progress) : OtaState;
    public sealed record Flashing(string Cpu, int Page, int TotalPages, string Status) : OtaState;
    public sealed record Success : OtaState;
    public sealed record Error(string Message) : OtaState;
}
