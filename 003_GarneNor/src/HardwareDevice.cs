using System;
using GarneNor.Classes.Helpers;

namespace GarneNor;

/// <summary>
/// Hardwaregerät mit allgemeinen Komunikations-Eigenschaften
/// </summary>
public class HardwareDevice : clsPropertyChangedNotifier
{
    /// <summary>
    /// Empty default keeps DeviceName non-null from construction on.
    /// </summary>
    private string dev_name = "";
    /// <summary>
    /// Holds null despite the null! marker until a value is assigned; ComPort and FirmwareVersion
    /// behave the same.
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
            // Equality guard: an unchanged name raises no PropertyChanged, which avoids redundant
            // view updates.
            if (string.Equals(dev_name, value, StringComparison.Ordinal))
                return;
            // Assign before raising so listeners reading the property get the new value.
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
            // Enum comparison; only a different device type triggers the notification.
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
            // Ordinal check, so only a case or character difference in the port text counts as a
            // change.
            if (string.Equals(com_port, value, StringComparison.Ordinal))
                return;
            // Changing the port does not reconnect; the device has to be closed and reopened
            // through the overrides.
            com_port = value;
            RaisePropertyChanged(nameof(ComPort));
        }
    }

    /// <summary>
    /// Konstruktor
    /// </summary>
    public HardwareDevice()
    {
    }

    /// <summary>
    /// Wird implementetiert in Abgeleitete Klasse
    /// </summary>
    /// <param name="bufferLength"></param>
    public virtual void Open(int bufferLength)
    {

    }

    /// <summary>
    /// Wird in abgeleiteter Klasse implementiert
    /// </summary>
    public virtual void Close()
    {

    }
}
