// Stand-in for the BLE discovery library (HP.Jarvis.Discovery.Ble): BLE radios and printers
// cannot be had here, so the system's BLE and the printers a scan finds come from state.json
// "ble" (capability, state, printers with their network summary).
using System;

namespace HP.Jarvis.Discovery.Ble
{
    public enum SystemBleCapability { NotSupported, Supported }

    public enum SystemBleState { Off, On, SystemDeviceFound }

    public enum HpBleNetworkConnectionState { Idle, AssociationInProgress, PreConnectedToneLocked, Connected }

    public class SystemBleInfo
    {
        public SystemBleCapability Capability { get; set; }
        public SystemBleState State { get; set; }
    }

    public class HpBleUuid
    {
        public string Uuid { get; set; }
    }

    public class HpBleRadio
    {
        public Guid Uuid { get; set; }
    }

    public class HpBlePeripheralOpnCapabilities
    {
        public enum CommandType { ResetNetworkDefaults }

        public CommandType[] Commands { get; set; } = new CommandType[0];

        public bool Supports(CommandType command) => Array.IndexOf(Commands, command) >= 0;
    }

    public class HpBleNetworkSummary
    {
        public int BleFormatVersion { get; set; }
        public bool IsEthernetConnected { get; set; }
        public bool IsWifiConnected { get; set; }
        public HpBleNetworkConnectionState WifiConnectionState { get; set; }
        public string WifiIpv4Address { get; set; }
        public string WifiIpv6Address { get; set; }
        public HpBlePeripheralOpnCapabilities PeripheralOpnCapabilities { get; set; } = new HpBlePeripheralOpnCapabilities();
    }

    public class HpBleDevice : IDisposable
    {
        public HpBleUuid Ddc { get; set; }
        public HpBleUuid DevInfo { get; set; }
        public HpBleRadio Device { get; set; }
        public HpBleNetworkSummary NetworkSummary { get; set; }
        public bool Connected { get; private set; } = true;

        public void Disconnect() => Connected = false;

        public void Dispose() => Connected = false;
    }
}
