/*
 * Exercises the program's modbus class end to end against the stub device, over the pty pair and
 * over UDP. Each test calls modbus methods, then checks their return values, the modbusStatus text
 * and, where the device keeps state, the device's fields. All tests share one LineFixture, and so
 * one open port and one device. xUnit runs a class's tests one after another. Each test uses its
 * own register range, so tests do not read each other's writes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Modbus;
using Xunit;

namespace BrasaVia.Tests
{
    public class ModbusTests : IClassFixture<LineFixture>
    {
        const byte Adr = LineFixture.Adr;
        readonly LineFixture fx;
        readonly modbus mb;

        public ModbusTests(LineFixture fx)
        {
            this.fx = fx;
            mb = fx.Mb;
        }

        // состояние прибора меняется в его потоке: ждём не дольше секунды
        static bool WaitFor(Func<bool> done)
        {
            // Returns the last check, so the caller's Assert gets false once the wait runs out.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(10);
            return done();
        }

        // если UDP-вызов повиснет, тест падает, а не виснет
        static T Within<T>(Func<T> call)
        {
            // The call runs on a pool task; after 5 s the test fails even if the task is still
            // blocked.
            Task<T> t = Task.Run(call);
            Assert.True(t.Wait(5000), "нет ответа по UDP");
            return t.Result;
        }

        static string Hex(byte[] frame)
        {
            // Each byte as two hex digits plus a space, the form that printMessageW and
            // printMessageR are compared against.
            return string.Concat(frame.Select(b => b.ToString("X2") + " "));
        }

        [Fact]
        public void PortOpensAndClosesOnce()
        {
            try
            {
                // Closes the shared port; a second Close and a read on the closed port must then
                // fail with their own messages.
                Assert.True(mb.Close());
                Assert.EndsWith("успешно закрыт", mb.modbusStatus);
                Assert.False(mb.Close());
                Assert.EndsWith("не был открыт", mb.modbusStatus);
                short[] v = new short[1];
                Assert.False(mb.SendFc3(Adr, 0, 1, ref v, 3, "r"));
                Assert.Equal("Порт не открыт", mb.modbusStatus);

                // Reopening works once; a second Open on an open port fails.
                Assert.True(fx.Open());
                Assert.Equal(fx.PortA + " успешно открыт", mb.modbusStatus);
                Assert.False(fx.Open());
                Assert.EndsWith("уже октрыт", mb.modbusStatus);

                modbus other = new modbus();
                // A missing path fails with the path and a non-empty reason after the colon.
                Assert.False(other.Open(fx.Dir + "/none", 9600, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One, 300, 300));
                Assert.StartsWith("Ошибка открытия " + fx.Dir + "/none: ", other.modbusStatus);
                Assert.True(other.modbusStatus.Length > ("Ошибка открытия " + fx.Dir + "/none: ").Length);
            }
            finally
            {
                // Reopens the shared port even when an assertion failed, so later tests in the
                // class still have an open line.
                if (!mb.sp.IsOpen) fx.Open();
            }
        }

        [Fact]
        public void RegistersWriteAndReadBack()
        {
            // The signed and unsigned overloads both write; 0xFFFF reads back as short -1.
            Assert.True(mb.SendFc16(Adr, 0x100, 3, new short[] { 1, -2, 0x1234 }, "s"));
            Assert.Equal("Группа регистров 's' успешно записана", mb.modbusStatus);
            Assert.True(mb.SendFc16(Adr, 0x200, 2, new ushort[] { 0xFFFF, 2 }, "u"));
            Assert.True(mb.write1reg(Adr, 0x300, 5, "w"));

            short[] v = new short[3];
            Assert.True(mb.SendFc3(Adr, 0x100, 3, ref v, 3, "r"));
            Assert.Equal(new short[] { 1, -2, 0x1234 }, v);
            v = new short[2];
            Assert.True(mb.SendFc3(Adr, 0x200, 2, ref v, 4, "r"));
            Assert.Equal(new short[] { -1, 2 }, v);
            v = new short[1];
            Assert.True(mb.SendFc3(Adr, 0x300, 1, ref v, 3, "r"));
            Assert.Equal(5, v[0]);

            // Address 9 has no device, and the stub ignores frames for other addresses, so no
            // reply comes and the read fails.
            Assert.False(mb.SendFc3(9, 0x100, 1, ref v, 3, "r9"));
            Assert.StartsWith("Ошибка при чтении r9: ", mb.modbusStatus);
        }

        [Fact]
        public void BroadcastIsSentWithoutReply()
        {
            // Address 0 is broadcast: the stub writes but never replies, and both calls report
            // Отправлен and succeed. The device's thread writes later, so its state is checked
            // through WaitFor.
            Assert.True(mb.SendFc16(0, 0x600, 2, new short[] { 11, 12 }, "bc16"));
            Assert.Equal("Отправлен bc16", mb.modbusStatus);
            Assert.True(WaitFor(() => fx.Device.Registers[0x601] == 12));
            Assert.True(mb.write1reg(0, 0x602, 13, "bc6"));
            Assert.Equal("Отправлен bc6", mb.modbusStatus);
            Assert.True(WaitFor(() => fx.Device.Registers[0x602] == 13));
            // Any stray reply would have arrived within 100 ms, and none may be waiting in the
            // buffer.
            Thread.Sleep(100);
            Assert.Equal(0, mb.sp.BytesToRead);
        }

        [Fact]
        public void Int32InBothWordOrders()
        {
            int v = 0;
            // With false the low word goes first (0x3344, 0x1122); with true the high word goes
            // first, so -5 becomes 0xFFFF, 0xFFFB.
            Assert.True(mb.SendInt32(Adr, 0x400, 0x11223344, "n", false));
            Assert.Equal(new ushort[] { 0x3344, 0x1122 }, fx.Device.Registers.Skip(0x400).Take(2));
            Assert.True(mb.ReadInt32(Adr, 0x400, ref v, 3, false, "n"));
            Assert.Equal(0x11223344, v);

            Assert.True(mb.SendInt32(Adr, 0x402, -5, "n", true));
            Assert.Equal(new ushort[] { 0xFFFF, 0xFFFB }, fx.Device.Registers.Skip(0x402).Take(2));
            Assert.True(mb.ReadInt32(Adr, 0x402, ref v, 3, true, "n"));
            Assert.Equal(-5, v);

            Assert.True(mb.SendInt32(Adr, 0x404, -1, "n", true));
            Assert.True(mb.ReadInt32(Adr, 0x404, ref v, 3, true, "n"));
            Assert.Equal(0, v);
        }

        [Fact]
        public void ChannelWriteThenRead()
        {
            // Function 33 stores words under (2, 3, index) in the device, and function 25 returns
            // indexes 0 and 1 for the same pair, so both written values come back.
            Assert.True(mb.SendFc33(Adr, 2, 3, 0, 2, new short[] { 10, -20 }, "c"));
            Assert.Equal("Данные для канала: 'c' успешно записаны", mb.modbusStatus);
            short[] v = new short[2];
            Assert.True(mb.SendFc25(Adr, 2, 3, ref v, "c"));
            Assert.Equal(new short[] { 10, -20 }, v);
        }

        [Fact]
        public void FilesAndArchive()
        {
            // The device answers function 0x55 with the stored size, or 0xFFFFFFFF for an unknown
            // name, which the call reports as a missing file.
            fx.Device.Files["cfg.bin"] = 1234;
            uint size = 0;
            Assert.True(mb.SendFc55(Adr, 7, "cfg.bin", ref size, "f"));
            Assert.Equal(1234u, size);
            Assert.False(mb.SendFc55(Adr, 7, "abs.bin", ref size, "f"));
            Assert.Equal("Файла 'abs.bin' не существует.(f)", mb.modbusStatus);

            byte[] block = { 1, 2, 3, 0xFE };
            // Block 0 is a decoy: asking for block 1 must return the second entry, and the archive
            // stays open in the device until close_arhc.
            fx.Device.Archive.Add(new byte[] { 9 });
            fx.Device.Archive.Add(block);
            mb.set_interval(20);
            byte[] result = null;
            Assert.True(mb.read_arhive(Adr, ref result, 1));
            Assert.Equal(block, result);
            Assert.True(fx.Device.ArchiveOpen);
            Assert.True(mb.close_arhc(Adr));
            Assert.False(fx.Device.ArchiveOpen);
        }

        [Fact]
        public void DeviceIdStrings()
        {
            fx.Device.Ids = new[] { "Vendor", "Model-4", "2.15" };
            string[] ids = new string[3];
            // 0x0E is the Modbus read-device-identification type; the stub returns its strings as
            // objects 0, 1 and 2, in order.
            Assert.True(mb.read_id_device(Adr, 0x0E, 1, 0, ref ids));
            Assert.Equal(fx.Device.Ids, ids);
        }

        [Fact]
        public void TimeRestartAndChecks()
        {
            DateTime t = new DateTime(2026, 12, 14, 8, 30, 45);
            // Ids may have been replaced by another test on the shared device, so the array is
            // sized from the current list.
            string[] ids = new string[fx.Device.Ids.Length];
            Assert.True(mb.read_id_device(Adr, 0x0E, 1, 0, ref ids));
            // The device decodes seconds, minutes, hours, day, month and a little-endian year from
            // the request, so equality checks the byte layout.
            Assert.True(mb.settime(Adr, t));
            Assert.Equal(t, fx.Device.Time);

            int restarts = fx.Device.Restarts;
            // Restart gets no reply from the device, so the count is checked through WaitFor.
            mb.restart(Adr);
            Assert.True(WaitFor(() => fx.Device.Restarts == restarts + 1));

            Assert.True(mb.CheckMB(Adr, 0x10, 5));
            Assert.True(mb.TestSGM130(Adr));
        }

        [Fact]
        public void UdpWriteThenRead()
        {
            int port = fx.Device.UdpPort;
            Assert.True(Within(() => mb.WriteReg("127.0.0.1", port, Adr, 0x500, 2, new short[] { 5, -6 }, true)));
            Assert.True(Within(() => mb.WriteGroupReg("127.0.0.1", port, Adr, 0x502, 2, new short[] { 7, 0x1234 }, true)));
            short[] v = new short[4];
            Assert.True(Within(() => mb.ReadReg("127.0.0.1", port, Adr, 0x500, 4, ref v, 3, "u", true)));
            Assert.Equal(new short[] { 5, -6, 7, 0x1234 }, v);

            // прибор молчит: вызовы возвращают ошибку, а не ждут вечно
            using (var mute = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            {
                int silent = ((System.Net.IPEndPoint)mute.Client.LocalEndPoint).Port;
                Assert.False(Within(() => mb.ReadReg("127.0.0.1", silent, Adr, 0x500, 4, ref v, 3, "u", true)));
                Assert.StartsWith("Ошибка при чтении по ip:127.0.0.1", mb.modbusStatus);
                Assert.False(Within(() => mb.WriteReg("127.0.0.1", silent, Adr, 0x500, 2, new short[] { 5, -6 }, true)));
                Assert.False(Within(() => mb.WriteGroupReg("127.0.0.1", silent, Adr, 0x502, 2, new short[] { 7, 0x1234 }, true)));
            }
        }

        [Fact]
        public void Decoders()
        {
            byte[] crc = new byte[2];
            // The last two bytes are the CRC slot, left zero as Frame builds it. 84 0A is the CRC
            // of the first six bytes, a read of one register at 0 from address 1.
            mb.GetCRC(new byte[] { 1, 3, 0, 0, 0, 1, 0, 0 }, ref crc);
            Assert.Equal(new byte[] { 0x84, 0x0A }, crc);

            // Packed time: seconds from bit 0, minutes from bit 6, hours from 12, day from 17,
            // month from 22, and a two-digit year from 26. A stamp with zero hour, day and month
            // fields must give error.
            int stamp = 30 | 15 << 6 | 10 << 12 | 5 << 17 | 6 << 22 | 24 << 26;
            Assert.Equal("10:15:30 05.06.24", mb.Time_toStringSGM(stamp));
            Assert.Equal("error", mb.Time_toStringSGM(30 | 8 << 26));

            Assert.Equal(" авария  порог 1 режим \"Обслуживание\"", mb.State_text(0x26));
            Assert.Equal("0 1 4 ", mb.State_MAP_digit(0x26));

            // After a read of 0x700 holding 0x0105, printMessageW shows the request Adr 03 07 00
            // 00 01 and printMessageR the reply Adr 03 02 01 05, both with their CRC.
            fx.Device.Registers[0x700] = 0x0105;
            short[] v = new short[1];
            Assert.True(mb.SendFc3(Adr, 0x700, 1, ref v, 3, "r"));
            Assert.Equal(Hex(fx.Device.Frame(Adr, 3, 7, 0, 0, 1)), mb.printMessageW(16));
            Assert.Equal(Hex(fx.Device.Frame(Adr, 3, 2, 1, 5)), mb.printMessageR(16));
            // After clearMessage the two buffers show fixed texts instead of the last frames.
            mb.clearMessage();
            Assert.Equal("таймаут", mb.printMessageW(16));
            Assert.Equal("00 ", mb.printMessageR(16));
        }
    }
}
