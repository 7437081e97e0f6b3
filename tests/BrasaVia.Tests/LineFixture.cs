/*
 * Gives the tests one serial line: socat links two pseudo-terminals, A and B, in a fresh temporary
 * directory. The stub device at address 7 listens on B, and the program's modbus is opened on A.
 * Dispose closes the port, stops the device, kills socat and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Modbus;
using Stubs;

namespace BrasaVia.Tests
{
    /// <summary>
    /// Линия RS-485 для тестов: пара pty от socat, на одном конце заглушка прибора,
    /// на другом открытый modbus программы
    /// </summary>
    public class LineFixture : IDisposable
    {
        public const byte Adr = 7;
        public readonly string Dir = Directory.CreateTempSubdirectory("brasavia").FullName;
        public readonly Process Socat;
        public readonly ModbusDevice Device;
        public readonly modbus Mb = new modbus();

        public string PortA => Path.Combine(Dir, "A");

        public LineFixture()
        {
            string portB = Path.Combine(Dir, "B");
            Socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={PortA} pty,raw,echo=0,link={portB}") { UseShellExecute = false });
            // Waits up to 100 × 50 ms for socat to create both links before the device opens B.
            for (int i = 0; i < 100 && !(File.Exists(PortA) && File.Exists(portB)); i++)
                Thread.Sleep(50);
            Device = new ModbusDevice(Adr, portB);
            // A port that will not open fails the fixture, with modbusStatus as the message.
            if (!Open())
                throw new InvalidOperationException(Mb.modbusStatus);
        }

        public bool Open()
        {
            return Mb.Open(PortA, 9600, 8, Parity.None, StopBits.One, 300, 300);
        }

        public void Dispose()
        {
            Mb.Close();
            Device.Dispose();
            Socat.Kill();
            Socat.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
