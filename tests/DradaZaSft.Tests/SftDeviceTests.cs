/*
 * Tests a real SftDevice end to end through its dongle. The constructor starts the device,
 * collects every ResponseReceived call, connects to MAC and fakes the dongle's connected callback.
 * Notify then puts raw bytes in unmanaged memory and hands them to the dongle's private
 * notification handler, as the native side would. Each test subscribes to the events it checks and
 * asserts on what arrived. xUnit builds a new class instance for every test, so the responses list
 * starts empty each time.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using DradaZa.DradaZaLib;
using DradaZa.Sft;
using Xunit;
using static DradaZa.DradaZaLib.BluetoothDongle;

namespace DradaZaSft.Tests
{
    /// <summary>
    /// A real SftDevice joined to a BluetoothDongle by Start(), fed through the dongle's native
    /// callback handlers with the bytes a device sends. The dongle is built without its
    /// constructor, which would start WMI watchers.
    /// </summary>
    public class SftDeviceTests
    {
        /// <summary>
        /// The string's octets are the reverse of MAC_BYTES, so the address 06:05:04:03:02:01 is
        /// reported as bytes 1 to 6.
        /// </summary>
        const string MAC = "06:05:04:03:02:01";
        static readonly byte[] MAC_BYTES = { 1, 2, 3, 4, 5, 6 };

        readonly BluetoothDongle dongle = (BluetoothDongle)RuntimeHelpers.GetUninitializedObject(typeof(BluetoothDongle));
        readonly SftDevice sftDevice;
        /// <summary>
        /// Responses are kept in arrival order, which is the order the indexes passed to
        /// AssertResponse refer to.
        /// </summary>
        readonly List<(SftDevice.Response Type, string[]? Values)> responses = new();

        public SftDeviceTests()
        {
            sftDevice = new SftDevice(dongle);
            sftDevice.Start();
            sftDevice.ResponseReceived += (type, values) => responses.Add((type, values));
            sftDevice.Connect(MAC);
            // The connected state for MAC_BYTES is what lets later notifications from that address
            // reach sftDevice.
            Invoke("on_connection_state_changed", new connection_t
            {
                allocated = 1,
                addr = MAC_BYTES,
                state = (byte)ConnectionState.Connected,
                device_name = new byte[31]
            });
        }

        void Invoke(string handler, params object[] arguments)
        {
            // Looks the handler up by name among private instance methods. A wrong name fails on
            // the null-forgiving access, and an exception thrown inside the handler comes back
            // wrapped by reflection.
            typeof(BluetoothDongle).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dongle, arguments);
        }

        void Notify(byte[] data, byte[]? mac = null)
        {
            // The handler takes a pointer and a length, so the bytes are copied to unmanaged
            // memory. The finally block frees them even when the handler throws.
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                Invoke("on_characteristic_changed_handler", mac ?? MAC_BYTES, (ushort)0, buffer, data.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        void Notify(string text, byte[]? mac = null)
        {
            Notify(Encoding.UTF8.GetBytes(text), mac);
        }

        void AssertResponse(int index, SftDevice.Response type, params string[] values)
        {
            Assert.Equal(type, responses[index].Type);
            Assert.Equal(values, responses[index].Values);
        }

        static string[] Shown(Measurement[] measurements)
        {
            // Each measurement becomes one "value unit" string, for example "2.78 kgf", so whole
            // results compare as string arrays.
            return measurements.Select(m => m.Value + " " + m.Unit).ToArray();
        }

        [Fact]
        public void TheAdapterIsGivenTheAddressInTheByteOrderItReports()
        {
            Assert.Equal(MAC_BYTES, Util.StringToReverseByteArray(MAC));
        }

        [Fact]
        public void RepliesAreJoinedAcrossNotificationsSplitIntoFieldsAndFilteredByDevice()
        {
            // A reply with no line end yet gives no response until "\r\n" arrives in a later
            // notification.
            Notify("dn,Bench 1");
            Assert.Empty(responses);
            Notify("\r\n");
            AssertResponse(0, SftDevice.Response.DeviceName, "Bench 1");

            // After the tag, fields are split on '|'. "1520|12|40|7" gives four values.
            Notify("st,1520|12|40|7\r\n");
            AssertResponse(1, SftDevice.Response.Stats, "1520", "12", "40", "7");
            Notify("b,85|4.1|CHARGED\r\n");
            AssertResponse(2, SftDevice.Response.BatteryPercentage, "85", "4.1", "CHARGED");

            // The same tag from another address is dropped, so the count stays at 3.
            Notify("dn,Other\r\n", new byte[] { 9, 9, 9, 9, 9, 9 });
            Assert.Equal(3, responses.Count);
        }

        [Fact]
        public void MeasurementsFollowTheMaskAndWarningsAndErrorsAreNotRecorded()
        {
            List<string[]> displayed = new();
            List<string[]> recorded = new();
            List<string> errors = new();
            sftDevice.DisplayMeasurementReceived += m => displayed.Add(Shown(m));
            sftDevice.RecordMeasurementReceived += m => recorded.Add(Shown(m));
            sftDevice.ErrorOccured += errors.Add;

            // Mask 7 gives three measurements. Mask 4 alone later gives only the kgf one.
            sftDevice.SetMeasurementMask(1 | 2 | 4);
            Notify("MEASUREMENT:45.2|3.10|30000|1234\r\n");
            Assert.Equal(new[] { "2.78 kgf", "45.2 g-force", "3.10 ms" }, displayed.Single());
            Assert.Equal(displayed.Single(), recorded.Single());

            sftDevice.SetMeasurementMask(4);
            Notify("MEASUREMENT:61.0|3.10|30000|1234\r\n");
            // At 61.0 g-force the kgf reading is shown as a bound with ">" instead of a number.
            Assert.Equal(new[] { "> 4.00 kgf" }, recorded[1]);

            sftDevice.SetMeasurementMask(1);
            // A warning in a fifth field still shows the value and raises it as an error, but
            // nothing is recorded.
            Notify("MEASUREMENT:8.0|1.00|30000|1234|" + SftDevice.MESSAGE_WARNING_BELOW_MINIMUM_G_FORCE + "\r\n");
            Assert.Equal(new[] { "8.0 g-force" }, displayed[2]);
            Assert.Equal(2, recorded.Count);
            Assert.Equal(SftDevice.MESSAGE_WARNING_BELOW_MINIMUM_G_FORCE, errors.Single());

            // An error result is neither shown nor recorded. GetError keeps the message.
            Notify("MEASUREMENT:0.0|0.00|30000|1234|ERROR:Low Battery\r\n");
            Assert.Equal(3, displayed.Count);
            Assert.Equal(2, recorded.Count);
            Assert.Equal("ERROR:Low Battery", errors[1]);
            Assert.Equal("ERROR:Low Battery", sftDevice.GetError());
        }

        [Fact]
        public void RawSampleFramesGiveTheirSamplesAlsoWhenSplit()
        {
            List<ushort[]> received = new();
            sftDevice.RawSampleDataReceived += received.Add;
            // The last six bytes are read as little-endian 16-bit samples: 100+0*256=100,
            // 1+2*256=513, 255+255*256=65535.
            byte[] frame = { (byte)'1', (byte)',', 3, (byte)'r', (byte)'a', (byte)'w', 6, 0, 100, 0, 1, 2, 255, 255 };

            Notify(frame);
            // The first five bytes alone give nothing. The rest completes a second identical
            // frame.
            Notify(frame[..5]);
            Assert.Single(received);
            Notify(frame[5..]);
            // "NA" in place of data gives an empty sample array.
            Notify("raw,NA\r\n");

            Assert.Equal(new ushort[] { 100, 513, 65535 }, received[0]);
            Assert.Equal(received[0], received[1]);
            Assert.Empty(received[2]);
        }

        [Fact]
        public void PasswordIsKeptAndARemotePowerOffDropsTheConnection()
        {
            List<ConnectionState> states = new();
            sftDevice.ConnectionStateChanged += states.Add;
            Notify("PASS,1\r\n");
            Assert.Equal(SftDevice.Response.Password, responses.Single().Type);
            Assert.Equal("1", sftDevice.GetPasswordResult());

            // After a remote power-off the address is cleared, Disconnected is raised once, and
            // replies from the old address give no response.
            Notify("EVENT:DEVICE REMOTELY DISCONNECTED\r\n");
            AssertResponse(1, SftDevice.Response.EventDeviceRemotelyDisconnected, "DEVICE REMOTELY DISCONNECTED");
            Assert.Null(sftDevice.GetMacAddress());
            Assert.Equal(ConnectionState.Disconnected, sftDevice.GetConnectionState());
            Assert.Equal(ConnectionState.Disconnected, states.Single());
            Notify("dn,Bench 1\r\n");
            Assert.Equal(2, responses.Count);
        }
    }
}
