using System;
using GarneNor.Classes.Helpers;

namespace GarneNor;

/// <summary>
/// Prototyp für ein verbindbaren Gerät
/// </summary>
public class ALBEZOProtoDevice : clsPropertyChangedNotifier
{
    /// <summary>
    /// Eventhandler für die Änderung des Status des geräts
    /// </summary>
    public delegate void StatusEventHandler(object sender, StatusChangedEventArgs e);

    /// <summary>
    /// Eventhandler für Statusänderungen
    /// </summary>
    public event StatusEventHandler? StatusChanged;

    /// <summary>
    /// Starts as an empty string, so reading DeviceName before any set never yields null, unlike
    /// the fields below.
    /// </summary>
    private string dev_name = "";
    /// <summary>
    /// Marked non-null with null! but holds null until DeviceID is first assigned; readers must
    /// expect null until then.
    /// </summary>
    private string device_ID = null!;
    private enDeviceType device_type = enDeviceType.unknown;
    private string firmware_version = null!;
    private string com_port = null!;

    /// <summary>
    /// Name des Geräts (kann frei bestimmt werden)
    /// </summary>
    public string DeviceName
    {
        get { return dev_name; }
        set
        {
            // Ordinal comparison means a change in case alone still counts as a change and raises
            // the notification.
            if (string.Equals(dev_name, value, StringComparison.Ordinal))
                return;
            // The field is stored before the notification so handlers that read DeviceName see the
            // new value.
            dev_name = value;
            RaisePropertyChanged(nameof(DeviceName));
        }
    }

    /// <summary>
    /// Gerätekennung, muss der korrekten laufenden Applikation entsprechen
    /// </summary>
    public string DeviceID
    {
        get { return device_ID; }
        set
        {
            // Setting the same ID again is a no-op, so bound views are not refreshed needlessly;
            // assigning null while still unset also raises nothing.
            if (string.Equals(device_ID, value, StringComparison.Ordinal))
                return;
            device_ID = value;
            RaisePropertyChanged(nameof(DeviceID));
        }
    }

    /// <summary>
    /// Gerätetyp, zb. Balanceboard
    /// </summary>
    public enDeviceType DeviceType
    {
        get { return device_type; }
        set
        {
            // Enum values compare directly; re-setting the current type raises no PropertyChanged.
            if (device_type == value)
                return;
            device_type = value;
            RaisePropertyChanged(nameof(DeviceType));
        }
    }

    /// <summary>
    /// Firmwareversion
    /// </summary>
    public string FirmwareVersion
    {
        get { return firmware_version; }
        set
        {
            if (string.Equals(firmware_version, value, StringComparison.Ordinal))
                return;
            firmware_version = value;
            RaisePropertyChanged(nameof(FirmwareVersion));
        }
    }

    /// <summary>
    /// Schnittstellenadresse am Host-PC (ZB. COM3 oder TCPIP)
    /// </summary>
    public string ComPort
    {
        get { return com_port; }
        set
        {
            // Compares the full address text, so "COM3" and "com3" are treated as different ports.
            if (string.Equals(com_port, value, StringComparison.Ordinal))
                return;
            // Only the stored text changes here; this base class opens and closes nothing.
            com_port = value;
            RaisePropertyChanged(nameof(ComPort));
        }
    }

    /// <summary>
    /// Konstruktor
    /// </summary>
    public ALBEZOProtoDevice()
    {
    }
}

/// <summary>
/// Argument für StatusChanged
/// </summary>
public class StatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Konstruktor
    /// </summary>
    public StatusChangedEventArgs()
    {
    }
}

/// <summary>
/// Prototyp für einen Peripheriegerät wie Fu-Wegmessung
/// </summary>
public class ALBEZOPeripheral : ALBEZOProtoDevice
{
    /// <summary>
    /// Konstruktor
    /// </summary>
    public ALBEZOPeripheral()
    {
    }
}
