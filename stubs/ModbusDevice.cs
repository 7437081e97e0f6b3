// Заглушка прибора для тестов: простой Modbus-прибор, написанный по вызовам класса modbus
// (src/Modbus/ModBus.cs), а не настоящий газоанализатор. Последовательная сторона слушает один
// конец пары pty, UDP-сторона - порт на 127.0.0.1. Прибор хранит своё состояние и отвечает
// только на свой адрес; на адрес 0 (широковещательный) выполняет запись без ответа.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Modbus;

namespace Stubs
{
    public class ModbusDevice : IDisposable
    {
        public readonly byte Address;
        public readonly ushort[] Registers = new ushort[0x10000];              // функции 3, 4, 6, 16
        public readonly Dictionary<(byte, byte, int), ushort> ChannelRegisters = new Dictionary<(byte, byte, int), ushort>(); // 33, 25
        public string[] Ids = { "BrasaVia", "Stub", "1.0" };                     // 43
        public readonly Dictionary<string, int> Files = new Dictionary<string, int>(); // 0x55: имя и размер
        public readonly List<byte[]> Archive = new List<byte[]>();              // 90: блоки архива
        public bool ArchiveOpen;                                                // 90 открывает, 87 закрывает
        public int Restarts;                                                    // 92
        public DateTime Time;                                                   // 111

        readonly modbus mb = new modbus();
        readonly SerialPort port;
        readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        volatile bool stop;

        public int UdpPort => ((IPEndPoint)udp.Client.LocalEndPoint).Port;

        public ModbusDevice(byte address, string portName)
        {
            Address = address;
            port = new SerialPort(portName) { ReadTimeout = 50 };
            port.Open();
            new Thread(SerialLoop) { IsBackground = true }.Start();
            new Thread(UdpLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            stop = true;
            udp.Close();
        }

        // длина запроса по его началу; 0 - функция неизвестна
        static int FrameLength(List<byte> f)
        {
            switch (f[1])
            {
                case 3: case 4: case 5: case 6: return 8;
                case 16: return f.Count > 6 ? 9 + f[6] : 7;
                case 33: return f.Count > 5 ? 8 + 2 * f[5] : 6;
                case 0x55: return f.Count > 2 ? 6 + f[2] : 3;
                case 25: case 43: return 7;
                case 90: return 6;
                case 87: case 92: return 4;
                case 111: return 13;
                case 8: return 5;
                default: return 0;
            }
        }

        void SerialLoop()
        {
            try
            {
                while (!stop)
                {
                    List<byte> f = new List<byte>();
                    try
                    {
                        f.Add((byte)port.ReadByte());
                    }
                    catch (TimeoutException) { continue; }
                    try
                    {
                        // пауза в середине запроса - конец кадра, неполный кадр отбрасывается
                        f.Add((byte)port.ReadByte());
                        while (f.Count < FrameLength(f))
                            f.Add((byte)port.ReadByte());
                    }
                    catch (TimeoutException) { continue; }
                    byte[] req = f.ToArray();
                    if (FrameLength(f) == 0)
                    {
                        port.DiscardInBuffer();
                        if (req[0] == Address) Send(Exception(req[0], req[1]));
                        continue;
                    }
                    if (!CrcOk(req) || (req[0] != Address && req[0] != 0)) continue;
                    byte[] resp = Handle(req);
                    if (resp != null && req[0] == Address) Send(resp);
                }
            }
            catch (Exception) { }     // порт закрыт: прибор выключен
            finally { port.Close(); }
        }

        bool CrcOk(byte[] frame)
        {
            byte[] crc = new byte[2];
            mb.GetCRC(frame, ref crc);
            return crc[0] == frame[frame.Length - 2] && crc[1] == frame[frame.Length - 1];
        }

        void Send(byte[] frame)
        {
            port.Write(frame, 0, frame.Length);
        }

        // кадр с CRC в конце
        public byte[] Frame(params byte[] body)
        {
            byte[] frame = new byte[body.Length + 2];
            body.CopyTo(frame, 0);
            byte[] crc = new byte[2];
            mb.GetCRC(frame, ref crc);
            frame[frame.Length - 2] = crc[0];
            frame[frame.Length - 1] = crc[1];
            return frame;
        }

        byte[] Exception(byte adr, byte fc)
        {
            return Frame(adr, (byte)(fc | 0x80), 1);
        }

        static ushort Word(byte[] b, int i)
        {
            return (ushort)((b[i] << 8) | b[i + 1]);
        }

        byte[] ReadRegisters(int start, int count)
        {
            byte[] data = new byte[2 * count];
            for (int i = 0; i < count; i++)
            {
                data[2 * i] = (byte)(Registers[(ushort)(start + i)] >> 8);
                data[2 * i + 1] = (byte)Registers[(ushort)(start + i)];
            }
            return data;
        }

        byte[] Handle(byte[] req)
        {
            byte adr = req[0], fc = req[1];
            switch (fc)
            {
                case 3:
                case 4:
                    {
                        int count = Word(req, 4);
                        List<byte> body = new List<byte> { adr, fc, (byte)(2 * count) };
                        body.AddRange(ReadRegisters(Word(req, 2), count));
                        return Frame(body.ToArray());
                    }
                case 5:
                    // Function 5 here only echoes the request and keeps no coil state, whereas a
                    // Modbus device answering it sets the addressed coil.
                    return req;
                case 6:
                    Registers[Word(req, 2)] = Word(req, 4);
                    return req;
                case 16:
                    // A Modbus device answers exception 3 when the byte count in req[6] differs
                    // from twice the quantity; this stub never compares them and writes the
                    // quantity from req[4..5].
                    for (int i = 0; i < Word(req, 4); i++)
                        Registers[(ushort)(Word(req, 2) + i)] = Word(req, 7 + 2 * i);
                    return Frame(adr, fc, req[2], req[3], req[4], req[5]);
                case 33:
                    for (int i = 0; i < req[5]; i++)
                        ChannelRegisters[(req[2], req[3], req[4] + i)] = Word(req, 6 + 2 * i);
                    return Frame(adr, fc, req[2], req[3], req[4], req[5]);
                case 25:
                    {
                        ChannelRegisters.TryGetValue((req[2], req[3], 0), out ushort v0);
                        ChannelRegisters.TryGetValue((req[2], req[3], 1), out ushort v1);
                        return Frame(adr, fc, req[2], req[3], 4, (byte)(v0 >> 8), (byte)v0, (byte)(v1 >> 8), (byte)v1);
                    }
                case 43:
                    {
                        // MEI, код чтения, уровень, продолжение, следующий объект, число объектов,
                        // затем объекты: номер, длина, строка
                        List<byte> body = new List<byte> { adr, fc, req[2], req[3], 1, 0, 0, (byte)Ids.Length };
                        for (int i = 0; i < Ids.Length; i++)
                        {
                            body.Add((byte)i);
                            body.Add((byte)Ids[i].Length);
                            body.AddRange(Encoding.ASCII.GetBytes(Ids[i]));
                        }
                        return Frame(body.ToArray());
                    }
                case 0x55:
                    {
                        string name = Encoding.ASCII.GetString(req, 3, req[2]);
                        uint size = Files.TryGetValue(name, out int s) ? (uint)s : 0xFFFFFFFF;
                        return Frame(adr, fc, (byte)(size >> 24), (byte)(size >> 16), (byte)(size >> 8), (byte)size);
                    }
                case 90:
                    {
                        // блок архива: число байт, затем байты, без CRC
                        int block = Word(req, 2);
                        byte[] data = block < Archive.Count ? Archive[block] : new byte[0];
                        ArchiveOpen = true;
                        List<byte> body = new List<byte> { adr, fc, (byte)(data.Length >> 8), (byte)data.Length };
                        body.AddRange(data);
                        return body.ToArray();
                    }
                case 87:
                    ArchiveOpen = false;
                    return Frame(adr, fc);
                case 92:
                    Restarts++;
                    return null;
                case 111:
                    Time = new DateTime(req[9] | (req[10] << 8), req[8], req[7], req[6], req[5], req[4]);
                    return Frame(adr, fc);
                case 8:
                    // Function 8 echoes the request for every sub-function, while in the Modbus
                    // standard only sub-function 0, return query data, is a plain echo.
                    return req;
            }
            return null;
        }

        void UdpLoop()
        {
            try
            {
                while (!stop)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] req = udp.Receive(ref from);
                    if (req.Length < 12 || req[6] != Address) continue;
                    List<byte> body = new List<byte> { req[0], req[1], 0, 0, 0, 0, req[6], req[7] };
                    int start = Word(req, 8), count = Word(req, 10);
                    if (req[7] == 3 || req[7] == 4)
                    {
                        body.Add((byte)(2 * count));
                        body.AddRange(ReadRegisters(start, count));
                    }
                    else if (req[7] == 16 && req.Length >= 13 + 2 * count)
                    {
                        for (int i = 0; i < count; i++)
                            Registers[(ushort)(start + i)] = Word(req, 13 + 2 * i);
                        body.AddRange(new[] { req[8], req[9], req[10], req[11] });
                    }
                    else
                    {
                        body[7] |= 0x80;
                        body.Add(1);
                    }
                    body[5] = (byte)(body.Count - 6);
                    udp.Send(body.ToArray(), body.Count, from);
                }
            }
            catch (Exception) { }     // сокет закрыт: прибор выключен
        }
    }
}
