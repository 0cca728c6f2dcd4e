/*
 * Groups a chair's serial number with its firmware and software revision strings.
 */
namespace PelteRel.Models;

internal sealed record ChairInfo(string SerialNumber, string FirmwareRevision, string SoftwareRevision);
