using System.ComponentModel;

namespace PelteRel.Models;

/// <summary>A discovered chair from its Bluetooth LE advertisement.</summary>
/// <remarks>
/// Name is mutable because the chair's device-info <i>name</i> characteristic is the source of
/// truth (the broadcast name can be stale or out of sync after renames/firmware updates).
/// </remarks>
internal sealed class ChairAdvertisement : INotifyPropertyChanged
{
    private string _name;

    /// <summary>
    /// The address identifies the chair and never changes. The name can be replaced later.
    /// </summary>
    public ChairAdvertisement(ulong address, string name)
    {
        BluetoothAddress = address;
        _name = name;
    }

    public ulong BluetoothAddress { get; }

    public string Name
    {
        get => _name;
        set
        {
            // Equal values return early, so a no-op rename raises no PropertyChanged. The event
            // fires synchronously on the setting thread.
            if (_name == value)
            {
                return;
            }

            _name = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
