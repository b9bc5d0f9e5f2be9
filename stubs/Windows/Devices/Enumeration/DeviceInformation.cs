// A stand-in for the Windows Runtime API Windows.Devices.Enumeration (DeviceInformation,
// DeviceInformationCollection), holding only what the NorroNix app calls. The only devices it knows are
// scanners: ImageScanner.GetDeviceSelector() selects them and they are listed by SANE's `scanimage`.
using Windows.Devices.Scanners;
using Windows.Foundation;

namespace Windows.Devices.Enumeration;

/// <summary>A device the machine can see.</summary>
public sealed class DeviceInformation
{
    internal DeviceInformation(string id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary>The device's id; for a scanner, SANE's device name ("test:0", "epson2:net:192.168.1.5").</summary>
    public string Id { get; }

    /// <summary>The name a person knows the device by; for a scanner, SANE's vendor and model.</summary>
    public string Name { get; }

    /// <summary>The devices that <paramref name="aqsFilter"/> selects. Only <see cref="ImageScanner.GetDeviceSelector"/>'s
    /// selector is known; any other throws <see cref="ArgumentException"/>. No devices (or no SANE on the
    /// machine) gives an empty collection; SANE failing to list them fails the operation with a
    /// <see cref="System.Runtime.InteropServices.COMException"/>.</summary>
    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
    {
        if (aqsFilter != Sane.ScannerSelector)
            throw new ArgumentException(
                "This stand-in finds only scanners, by ImageScanner.GetDeviceSelector().", nameof(aqsFilter));
        return TaskOperation<DeviceInformationCollection>.Run(async () =>
            new DeviceInformationCollection(
                (await Sane.ListAsync().ConfigureAwait(false)).Select(d => new DeviceInformation(d.Id, d.Name)).ToList()));
    }
}

/// <summary>The devices found by <see cref="DeviceInformation.FindAllAsync"/>.</summary>
public sealed class DeviceInformationCollection : IEnumerable<DeviceInformation>
{
    readonly IReadOnlyList<DeviceInformation> _devices;

    internal DeviceInformationCollection(IReadOnlyList<DeviceInformation> devices) => _devices = devices;

    public IEnumerator<DeviceInformation> GetEnumerator() => _devices.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
