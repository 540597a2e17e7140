/*
 * Reports and changes GPU fans through the NVML native library. The constructor initialises the
 * library and Dispose shuts it down, so calls belong between the two. Native calls return a status
 * that Check turns into an exception carrying the driver's own error text, except where Devices
 * inspects a status itself. SetFullSpeed and RestoreAutomatic take a GPU index as Devices numbers
 * them, and apply one change to each fan of that GPU.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZENDADOR.PCSteward.Core.Services;

public sealed record FanDevice(int Id, string Name, bool ControlExposed, bool Automatic);

/// <summary>
/// GPU fan control over NVIDIA's driver management library (NVML). Changing a fan policy needs
/// administrator rights; reading it does not. Throws with a message fit to show where the driver
/// is absent.
/// </summary>
public sealed class NvidiaFanControl : IDisposable
{
    private const int Success = 0, NotSupported = 3, AutomaticPolicy = 0;

    public NvidiaFanControl()
    {
        // A missing library or entry point only shows up at this first native call; it is
        // rewrapped with a message fit for the user. A nonzero initialisation status throws
        // through Check.
        try { Check(nvmlInit_v2()); }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            throw new InvalidOperationException("The NVIDIA driver's management library (NVML) was not found on this PC.", exception);
        }
    }

    public IReadOnlyList<FanDevice> Devices()
    {
        Check(nvmlDeviceGetCount_v2(out uint count));
        var devices = new List<FanDevice>();
        for (int index = 0; index < count; index++)
        {
            IntPtr device = Handle(index);
            var name = new byte[96];
            // NVML writes the name as NUL-terminated bytes into the 96-byte buffer, so the
            // trailing NULs are trimmed. A name that cannot be read gives a placeholder built from
            // the index instead of failing the listing.
            string text = nvmlDeviceGetName(device, name, (uint)name.Length) == Success ? Encoding.UTF8.GetString(name).TrimEnd('\0') : $"NVIDIA GPU {index}";
            bool exposed = nvmlDeviceGetNumFans(device, out uint fans) == Success && fans > 0;
            bool automatic = true;
            // The loop stops at the first fan whose policy is not supported, and the whole GPU is
            // then reported as not exposed; any other error status throws. Automatic holds only
            // while every fan's policy equals AutomaticPolicy, and it is reported false whenever
            // control is not exposed.
            for (uint fan = 0; exposed && fan < fans; fan++)
            {
                int status = nvmlDeviceGetFanControlPolicy_v2(device, fan, out uint policy);
                if (status == NotSupported) exposed = false;
                else { Check(status); automatic &= policy == AutomaticPolicy; }
            }
            devices.Add(new FanDevice(index, text, exposed, exposed && automatic));
        }
        return devices;
    }

    /// <summary>
    /// Sets each fan of the GPU to 100 percent in turn; an error on one fan throws and leaves the
    /// fans before it already changed.
    /// </summary>
    public void SetFullSpeed(int id) => EachFan(id, (device, fan) => nvmlDeviceSetFanSpeed_v2(device, fan, 100));

    public void RestoreAutomatic(int id) => EachFan(id, nvmlDeviceSetDefaultFanSpeed_v2);

    public void Dispose() => nvmlShutdown();

    private void EachFan(int id, Func<IntPtr, uint, int> change)
    {
        IntPtr device = Handle(id);
        Check(nvmlDeviceGetNumFans(device, out uint fans));
        for (uint fan = 0; fan < fans; fan++) Check(change(device, fan));
    }

    private static IntPtr Handle(int index)
    {
        Check(nvmlDeviceGetHandleByIndex_v2((uint)index, out IntPtr device));
        return device;
    }

    private static void Check(int status)
    {
        if (status != Success) throw new InvalidOperationException($"The NVIDIA driver refused: {Marshal.PtrToStringAnsi(nvmlErrorString(status))} (NVML {status}).");
    }

    [DllImport("nvml")] private static extern int nvmlInit_v2();
    [DllImport("nvml")] private static extern int nvmlShutdown();
    [DllImport("nvml")] private static extern IntPtr nvmlErrorString(int result);
    [DllImport("nvml")] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport("nvml")] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport("nvml")] private static extern int nvmlDeviceGetName(IntPtr device, byte[] name, uint length);
    [DllImport("nvml")] private static extern int nvmlDeviceGetNumFans(IntPtr device, out uint fans);
    [DllImport("nvml")] private static extern int nvmlDeviceGetFanControlPolicy_v2(IntPtr device, uint fan, out uint policy);
    [DllImport("nvml")] private static extern int nvmlDeviceSetFanSpeed_v2(IntPtr device, uint fan, uint speed);
    [DllImport("nvml")] private static extern int nvmlDeviceSetDefaultFanSpeed_v2(IntPtr device, uint fan);
}
