/*
 * Holds the fixed GATT UUIDs the app uses to find the chair's services and characteristics over
 * Bluetooth LE, as static readonly Guid fields parsed once when the class is first used. In most
 * vendor families a characteristic shares its service's tail and differs only in the leading hex
 * group. The Device Information entries use the standard Bluetooth base UUID.
 */
namespace PelteRel.Models;

/// <summary>
/// GATT service and characteristic UUIDs advertised by the MOS chair firmware.
/// </summary>
internal static class BleUuids
{
    // Chair position service (73xx...)
    public static readonly Guid ChairService = new("730c0001-7ec9-4dd5-ba24-44a04e14cf08");
    /// <summary>
    /// Chair characteristics reuse the ChairService tail and vary only the low 16 bits of the first
    /// group, so changing one digit there names a different characteristic.
    /// </summary>
    public static readonly Guid AutoPeriod = new("730c0002-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid AutoMode = new("730c0003-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid ChairStateEvent = new("730c0005-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid ChairToggle = new("730c0006-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid SendEvents = new("730c0007-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid ChairState = new("730c0009-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid AutoModeSelector = new("730c000a-7ec9-4dd5-ba24-44a04e14cf08");
    public static readonly Guid TimeToNextTransition = new("730c000b-7ec9-4dd5-ba24-44a04e14cf08");

    // Network / WiFi config service
    public static readonly Guid WifiService = new("73e80001-24f7-464d-8de7-3b1e1bfb5dfa");
    /// <summary>
    /// The WiFi characteristics follow the same scheme in the 73e8 family: each has WifiService's
    /// tail and its own low 16 bits.
    /// </summary>
    public static readonly Guid WifiEnable = new("73e80002-24f7-464d-8de7-3b1e1bfb5dfa");
    public static readonly Guid WifiSSID = new("73e80003-24f7-464d-8de7-3b1e1bfb5dfa");
    public static readonly Guid WifiPassword = new("73e80004-24f7-464d-8de7-3b1e1bfb5dfa");
    public static readonly Guid WifiStatus = new("73e80005-24f7-464d-8de7-3b1e1bfb5dfa");
    public static readonly Guid WifiCommand = new("73e80006-24f7-464d-8de7-3b1e1bfb5dfa");
    public static readonly Guid WifiSSIDSingle = new("73e80007-24f7-464d-8de7-3b1e1bfb5dfa");
    public static readonly Guid WifiSSIDListCounter = new("73e80008-24f7-464d-8de7-3b1e1bfb5dfa");

    // Configuration service
    public static readonly Guid ConfigurationService = new("7f1a0001-252d-4f8b-baea-6bfc6b255ab6");
    /// <summary>
    /// Numbering in this family starts at 0003; no 0002 entry is defined.
    /// </summary>
    public static readonly Guid SerialNumber = new("7f1a0003-252d-4f8b-baea-6bfc6b255ab6");
    public static readonly Guid UserName = new("7f1a0004-252d-4f8b-baea-6bfc6b255ab6");

    // Engineering service (timezone discovery)
    public static readonly Guid EngineeringService = new("1b25ee00-dadf-11eb-8d19-0242ac130003");
    /// <summary>
    /// TzInfo shares the 1b25ee..-dadf tail with EngineeringService, and the motor sound and
    /// odometer UUIDs below use that same tail.
    /// </summary>
    public static readonly Guid TzInfo = new("1b25ee14-dadf-11eb-8d19-0242ac130003");

    // Motor sound (lifecycle mode)
    public static readonly Guid LeftMotorSound = new("1b25ee0d-dadf-11eb-8d19-0242ac130003");
    public static readonly Guid RightMotorSound = new("1b25ee0e-dadf-11eb-8d19-0242ac130003");

    // Lifecycle odometers (readable; write 0 to reset)
    public static readonly Guid LeftOdometer = new("1b25ee1c-dadf-11eb-8d19-0242ac130003");
    public static readonly Guid RightOdometer = new("1b25ee1d-dadf-11eb-8d19-0242ac130003");

    // Standard Device Information service
    public static readonly Guid DeviceInformationService = new("0000180a-0000-1000-8000-00805f9b34fb");
    /// <summary>
    /// Both use the Bluetooth SIG base UUID: 0x2A26 is the Firmware Revision String and 0x2A28 the
    /// Software Revision String in service 0x180A.
    /// </summary>
    public static readonly Guid FirmwareRevision = new("00002a26-0000-1000-8000-00805f9b34fb");
    public static readonly Guid SoftwareRevision = new("00002a28-0000-1000-8000-00805f9b34fb");

    // OTA service
    public static readonly Guid OtaService = new("d0274711-aefa-42c3-93f1-535a09812c37");
    /// <summary>
    /// The OTA UUIDs do not share one tail. V1 and V2 Begin differ only in their last three hex
    /// digits. OtaV1Data matches OtaService except in the first group, and OtaV2Data also differs
    /// from it in the last group.
    /// </summary>
    public static readonly Guid OtaV2Begin = new("403b76d9-9bc6-4837-8112-cd62516ef315");
    public static readonly Guid OtaV2Data = new("d0270001-aefa-42c3-93f1-535a09812d38");
    public static readonly Guid OtaV2Status = new("399fa500-b71f-4681-950c-2a1cb307c629");
    public static readonly Guid OtaV1Begin = new("403b76d9-9bc6-4837-8112-cd62516ef214");
    public static readonly Guid OtaV1Data = new("d0270001-aefa-42c3-93f1-535a09812c37");
}
