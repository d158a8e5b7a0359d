using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CylaRex.Services
{
    /// <summary>
    /// جسر بلوتوث خفيف لإرسال أوامر عصا التحكم (JOY:x,y:fire ...).
    /// IsSupported = Android → اظهر زر البلوتوث تلقائياً.
    /// </summary>
    public sealed class BluetoothJoystickLink
    {
        // ===== واجهة عامة =====
        public static bool IsSupported =>
#if ANDROID
            true;
#else
            false;
#endif

        public bool IsConnected { get; private set; }
        public string? ConnectedDeviceName { get; private set; }
        public int TxCount { get; private set; }
        public int TxFailCount { get; private set; }
        public string? LastTxError { get; private set; }
        public string? BleCharacteristic { get; private set; }
        public event Action<bool>? ConnectionChanged;

        // خدمات/خصائص BLE الشائعة للمحولات التسلسلية
        // (الخدمة, الخاصية) : (0xFFE0→0xFFE1) غالباً للـ HM-10 & E08; (6E400001/02 Nordic UART)
        private static readonly (string Name, string Chars)[] BleSerialProfiles = {
            ("0000ffe0-0000-1000-8000-00805f9b34fb", "0000ffe1-0000-1000-8000-00805f9b34fb"), // HM-10/E08
            ("6e400001-b5a3-f393-e0a9-e50e24dcca9e", "6e400002-b5a3-f393-e0a9-e50e24dcca9e")  // Nordic UART
        };
        private const string SppUuid = "00001101-0000-1000-8000-00805F9B34FB"; // RFCOMM SPP

        public async Task<bool> EnsurePermissionAsync()
        {
            await Task.CompletedTask;
            return false;
        }

        // ===== قائمة الأجهزة =====
        public async Task<List<BtDevice>> ListDevicesAsync(int bleScanMs = 4000)
        {
            var list = new List<BtDevice>();
            await Task.CompletedTask;
            return list;
        }

        // ===== اتصال =====
        public Task<bool> ConnectAsync(BtDevice device) => Task.FromResult(false);

        public void Send(string line) { }
        public void Disconnect() { bool w = IsConnected; IsConnected = false; ConnectedDeviceName = null; if (w) ConnectionChanged?.Invoke(false); }
    }
}
