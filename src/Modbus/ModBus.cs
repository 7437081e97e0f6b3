/*
 * Talks to field devices over Modbus, as RTU frames on one shared SerialPort and as Modbus TCP
 * style frames (MBAP header, no CRC) sent through UdpClient. A serial call checks the port, clears
 * both buffers, and builds a frame with BuildMessage, Build1Message or inline code. It appends the
 * CRC from GetCRC, writes the frame, reads a reply of a fixed expected length with GetResponse
 * and, for most functions, validates it with CheckResponse before decoding big-endian registers.
 * Open must succeed before the serial calls. Most calls overwrite the shared modbusStatus text,
 * and writelog and readlog keep the last frames for printMessageW and printMessageR. The remaining
 * helpers turn packed archive times and state bit masks into text.
 */
using System;
using System.Text;
using System.Net;

using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;


namespace Modbus
{
    /// <summary>
    /// One instance owns one serial port plus the UDP client fields, and most calls rewrite
    /// modbusStatus, so its text describes only the latest call made on that instance.
    /// </summary>
    public class modbus
    {
            /// <summary>
            /// Human-readable outcome of the latest call. Failure paths set it, but several success
            /// paths (settime, CheckMB, TestSGM130, read_arhive, close_arhc, ReadReg, WriteReg)
            /// return without touching it, so it can still hold an older message.
            /// </summary>
            public string modbusStatus;
            /// <summary>
            /// Last request frame, stored only by SendFc3, write1reg, both SendFc16 overloads,
            /// SendInt32, ReadInt32, SendFc33 and SendFc25, and only after sp.Write returned; it is
            /// null before the first such write and after clearMessage, which sends printMessageW
            /// into its catch.
            /// </summary>
            private byte[] writelog;
            /// <summary>
            /// Serial port used by every serial method; it exists from construction but keeps
            /// SerialPort default settings until Open assigns the name, framing and timeouts.
            /// </summary>
            public SerialPort sp = new SerialPort();
            /// <summary>
            /// Client for the UDP methods; ReadReg, WriteReg and WriteGroupReg each replace it with
            /// a new one when udp is true and close it in their finally block, so it is not left
            /// open between those calls.
            /// </summary>
            public UdpClient UDPServer = null;       
            /// <summary>
            /// Remote endpoint for the UDP methods; Receive(ref endp) overwrites it with the
            /// address the reply came from.
            /// </summary>
            public IPEndPoint endp=null;
            /// Переменная которая хранит байтовую строку ответа
            private byte[] readlog = new byte[1];
            /// <summary>
            /// Переменная, хранящая идентификатор транзакции сообщения, которая(ID)
            /// увеличивается на единицу для каждого запроса, приходящего на порт 502, для
            /// идентификации записи MODBUS TCP при отправке ответа.
            /// </summary> 
            
            public ushort id_transaction = 0;
            /// <summary>
            /// Переменная для хранения интервала между посылкой запроса и ответами 
            /// во время чтения файла через ModBus ,чтобы не перегружалось ОУ
            /// </summary>
            /// 
            private int int_read = 0;
            /// <summary>
            /// Хранятся сообщения о событиях которые происходят во время эсплуатации прибора для 130м и МАП
            /// </summary>
           
            public string[] events_SGM = new string[] { ". нет", ". Отказ датчика (сенсора)", ". Сработал порог 1", ". Сработал порог 2", ". Превышение сигнала", ". Режим «обслуживание»", ". Ошибка связи", ". Выход из нештатной ситуации", ". Включение прибора", ". Выключение прибора", ". Сброс времени", ". Отказ АЦП", ". Блокировка звука", ". \"Warning\" ", ". \"Alarm\" ", ". \"Low Signal\"", ". \"Beam-Block\" ", ". \"Off-Line\" ", ". Нет связи с датчиком" };
            public string[] events_MAP = new string[] { ". ОК", ". Отказ сенсора", ". Сработал порог 1 ", ". Сработал порог 2 ", ". Превышение сигнала ", ". Обслуживание ", ". Ошибка связи ", ". Выход из нештатной ситуации", ". Включение прибора", ". Выключение прибора ", ". Сброс времени", ". Отказ АЦП", ". Блокировка звука ", ". Временное отключение канала", ". Включение канала " };
            /// <summary>
            /// Labels for the MAP state word; State_text tests bit i + 1 for entry i, so only the
            /// first eight entries are reachable from it.
            /// </summary>
            public string[] arrEventMAP = new string[] { "авария ", "порог 1", "порог 2", "кнопка \"Сброс\"", "режим \"Обслуживание\"", "превышение сигнала", "идёт инициализация модуля", "нет связи", "ошибка АЦП", "блокировка звука", "резерв 1", "резерв 2", "резерв 3", "резерв 4", "резерв 5", "временное отключение модуля" };

            #region 		
            /// <summary>
            /// Nothing is set up here: sp starts with SerialPort defaults and stays closed until
            /// Open is called.
            /// </summary>
            public modbus()
            {
               
            }
            ~modbus()
            {               
            }
            #endregion

            #region Открытие порта.
            /// <summary>
            /// Функция непосредственной работа с портом
            /// </summary>
            /// <param name="portName">Имя COM порта(пример COM1/COM2/COM3)</param>
            /// <param name="baudRate">Cкорость передачи CОM порта</param>
            /// <param name="databits">Кол-во бит</param>
            /// <param name="parity">Проверка на чётность и нечётность</param>
            /// <param name="stopBits">Кол-во стоп-битов</param>
            /// <returns></returns>
            public bool Open(string portName, int baudRate, int databits, Parity parity, StopBits stopBits,int read,int write)
            {
                //Ensure port isn't already opened:
                if (!sp.IsOpen)
                {
                    //Assign desired settings to the serial port:
                    sp.PortName = portName;
                    // Settings are assigned only while the port is closed; for an open port this
                    // branch is skipped and the settings it already has stay in force.
                    sp.BaudRate = baudRate;
                    sp.DataBits = databits;
                    sp.Parity = parity;
                    sp.StopBits = stopBits;
                    // Timeouts are in milliseconds. ReadTimeout bounds each ReadByte in
                    // GetResponse, so a device that stays silent shows up as a TimeoutException
                    // that the callers catch and turn into false.
                    sp.ReadTimeout = read;
                    sp.WriteTimeout = write;

                    try
                    {
                        // Opening can throw, for example when the name does not exist or the port
                        // is held elsewhere; the message then goes into modbusStatus and the
                        // caller only sees false.
                        sp.Open();
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка открытия " + portName +": "+ err.Message;
                        return false;
                    }

                    modbusStatus = portName +" успешно открыт";
                    return true;
                }
                else
                {
                    // An already open port also yields false, so false from Open does not by
                    // itself mean the port is unusable; modbusStatus tells the cases apart.
                    modbusStatus = portName +" уже октрыт";
                    return false;
                }
            }
            #endregion

            #region Закрытие порта
            /// <summary>
            /// Функция закрытия порта
            /// </summary>
            /// <returns></returns>
            public bool Close()
            {
                // Mirrors Open: false both when closing throws and when the port was not open,
                // with modbusStatus telling which case occurred.
                if (sp.IsOpen)
                {
                    try
                    {
                        sp.Close();
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка закрытия " + sp.PortName + ": " + err.Message;
                        return false;
                    }

                    modbusStatus = sp.PortName + " успешно закрыт";
                    return true;
                }
                else
                {
                    modbusStatus = sp.PortName + " не был открыт";
                    return false;
                }
            }
            #endregion

            #region GetCRC
            /// <summary>
            /// Функция подсчёта и вычисления контрольной суммы
            /// </summary>
            /// <param name="message"></param>
            /// <param name="CRC"></param>
            public void GetCRC(byte[] message, ref byte[] CRC)
            {
                //Function expects a modbus message of any length as well as a 2 byte CRC array in which to 
                //return the CRC values:

                ushort CRCFull = 0xFFFF;
                // Modbus CRC-16: start at 0xFFFF, XOR each byte into the low end, then eight times
                // shift right and XOR 0xA001 whenever the bit shifted out was 1. Trace for a first
                // byte 0x01: 0xFFFF ^ 0x01 = 0xFFFE; bit 0 is 0, shift gives 0x7FFF; bit 0 is 1,
                // shift gives 0x3FFF, XOR 0xA001 gives 0x9FFE; six more bits follow.
                char CRCLSB;

                // The last two bytes are skipped because they are the CRC slots: builders pass the
                // full frame with room at the end, and CheckResponse passes the whole received
                // frame, so the CRC is recomputed over exactly the bytes before the received one.
                // A message shorter than two bytes runs the loop zero times and yields 0xFFFF.
                for (int i = 0; i < (message.Length) - 2; i++)
                {
                    CRCFull = (ushort)(CRCFull ^ message[i]);

                    // Eight passes per byte, one per bit, least significant bit first, which is
                    // why the polynomial appears in its reflected form 0xA001.
                    for (int j = 0; j < 8; j++)
                    {
                        CRCLSB = (char)(CRCFull & 0x0001);
                        // The bit tested next was captured before this shift; after >> 1 the top
                        // bit is 0, so the value stays within 15 bits until the conditional XOR.
                        CRCFull = (ushort)((CRCFull >> 1) & 0x7FFF);

                        if (CRCLSB == 1)
                            CRCFull = (ushort)(CRCFull ^ 0xA001);
                    }
                }
                // The low byte goes to CRC[0] and is placed first in the frame, as Modbus RTU
                // sends the CRC low byte first; 0x0A84 becomes CRC[0] = 0x84, CRC[1] = 0x0A. CRC
                // must have at least two elements.
                CRC[1] = (byte)((CRCFull >> 8) & 0xFF);
                CRC[0] = (byte)(CRCFull & 0xFF);
            }
            #endregion

            #region BuildMessage
            /// <summary>
            /// Процедура компановки пакета для модули ОПС и АЦП
            /// </summary>
            /// <param name="address"></param>
            /// <param name="type"></param>
            /// <param name="start"></param>
            /// <param name="registers"></param>
            /// <param name="message"></param>
            private void BuildMessage(byte address, byte type, ushort start, ushort registers, ref byte[] message)
            {
                // Fills the six-byte header used by read requests and FC16 writes (address,
                // function, start register, register count, the 16-bit values big-endian), then
                // writes the CRC into the last two bytes of whatever length message has.
                byte[] CRC = new byte[2];

                // Example: address 1, type 3, start 0, registers 1 fill 01 03 00 00 00 01 before
                // the CRC.
                message[0] = address;
                message[1] = type;
                // Start 0x012C goes out as 01 2C, and registers 2 as 00 02 two lines below.
                message[2] = (byte)(start >> 8);
                message[3] = (byte)start;
                message[4] = (byte)(registers >> 8);
                message[5] = (byte)registers;
              
                // For FC16 the caller has already placed the byte count and data from index 6 on;
                // the CRC covers them, so they must be written before this call, or the CRC would
                // not match the bytes sent.
                GetCRC(message, ref CRC);

                // message must be at least 8 bytes long so the CRC slots land after the six header
                // bytes instead of over them.
                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
            }
            #endregion

            #region Build1Message
            /// <summary>
            /// Компановка пакета для модулей ГИ , ВО ,ШВС
            /// </summary>
            /// <param name="address"></param>
            /// <param name="type"></param>
            /// <param name="start"></param>
            /// <param name="message"></param>
            private void Build1Message(byte address, byte type, ushort start, ref byte[] message)
            {
                // Four-byte header variant (address, function, start) for frames whose bytes 4 and
                // 5 the caller fills itself, as write1reg does with the FC6 value before calling.
                byte[] CRC = new byte[2];

                message[0] = address;
                message[1] = type;
                message[2] = (byte)(start >> 8);
                message[3] = (byte)start;

                // The CRC covers bytes 0 to Length - 3, including the caller's value bytes, so
                // those must already be in place.
                GetCRC(message, ref CRC);

                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
            }
            #endregion

            #region CheckResponse
            /// <summary>
            /// получаем посылку и проверяем её
            /// </summary>
            /// <param name="response"></param>
            /// <returns></returns>
            private bool CheckResponse(byte[] response)
            {
                // Recomputes the CRC over everything but the last two received bytes and compares
                // it with those two in wire order, low byte first; only the checksum decides the
                // result.
                byte[] CRC = new byte[2];
                GetCRC(response, ref CRC);
                //Compare the calculated CRC with the CRC received in the message
                if (CRC[0] == response[response.Length - 2] && CRC[1] == response[response.Length - 1])
                    return true;
                else
                    return false;
            }
            #endregion

            #region GetResponse
            /// <summary>
            /// Непосредственная работа с буфером приёма
            /// </summary>
            /// <param name="response"></param>
            private void GetResponse(ref byte[] response)
            {
                // readlog now refers to this same array, not a copy, so printMessageR shows the
                // bytes as they are filled in; if a read times out part way, the entries not yet
                // read keep their earlier contents, which for the callers' fresh buffers is 0.
                readlog = response;
                //Retreive response data
                for (int i = 0; i < response.Length; i++)
                {
                    // Reads exactly response.Length bytes, one ReadByte each; each waits up to
                    // sp.ReadTimeout and throws TimeoutException if nothing arrives, ending the
                    // loop in the caller's catch. The expected reply length has to be right: a
                    // shorter real reply times out, and a longer one leaves bytes in the input
                    // buffer for the next call to discard.
                    response[i] = (byte)sp.ReadByte();
                }
            }
            #endregion

            #region Write FC16
            /// <summary>
            /// Функция записывы в ОУ для модулей АЦП и ОПС функции 16
            /// </summary>
            /// <param name="address"></param>
            /// <param name="start"></param>
            /// <param name="registers"></param>
            /// <param name="values"></param>
            /// <returns></returns>
            public bool SendFc16(byte address, ushort start, ushort registers, short[] values,string name)
            { 
                //Ensure port is open:
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    // Clearing both buffers first drops leftovers of an earlier exchange, so the
                    // bytes read next belong to this request.
                    sp.DiscardInBuffer();
                    //Message is 1 addr + 1 fcn + 2 start + 2 reg + 1 count + 2 * reg vals + 2 CRC
                    byte[] message = new byte[9 + 2 * registers];                   
                    //Function 3 response is 1 addr + 1 fcn + 1 count + 2 * reg vals + 2 CRC
                    byte[] response = new byte[8];                    
                    //Add bytecount to message:
                    message[6] = (byte)(registers * 2);                    
                    //Put write values into message prior to sending:
                    for (int i = 0; i < registers; i++)
                    {
                        // Register values go in big-endian after the byte count, starting at index
                        // 7: value 0x1234 at i = 0 gives message[7] = 0x12 and message[8] = 0x34.
                        // values must hold at least registers entries; 2 registers make a 13-byte
                        // frame with byte count 4.
                        message[7 + 2 * i] = (byte)(values[i] >> 8);
                        message[8 + 2 * i] = (byte)(values[i]);
                    }
                    //Build outgoing modbus message:
                    BuildMessage(address, 16, start, registers, ref message);
                    // Dumps the outgoing frame to the console as space-separated two-digit
                    // lowercase hex before it is sent.
                    int aa =0;
                    while(aa<message.Length) Console.Write(message[aa++].ToString("x2")+" ");
                    Console.WriteLine("");
                    //Send Modbus message to Slave:
                    try
                    {
                        // writelog is set only after Write returns, so a failed write keeps the
                        // previous frame in it.
                        sp.Write(message, 0, message.Length);
                        writelog = message;                        
                        // Addresses 0 and 255 get no reply read; 0 is the Modbus broadcast
                        // address, to which slaves do not answer.
                        if(address!=0 && address!=255)
                            GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка при записи группы регистров: "+ err.Message;
                        return false;
                    }
                    // The 8-byte reply expected here is the FC16 acknowledgement (address,
                    // function, start, count, CRC); its CRC alone decides success.
                    if (address != 0 && address != 255)
                    {
                        //Evaluate message:
                        if (CheckResponse(response))
                        {
                            modbusStatus = "Группа регистров '"+name+"' успешно записана";
                            return true;
                        }
                        else
                        {
                            modbusStatus = "CRC ошибка при получении ответа записи группы регистров";
                            return false;
                        }
                    }
                    else
                    {
                         // Nothing was read for 0 or 255, so success here means only that the
                         // bytes were written.
                         modbusStatus = "Отправлен "+name;
                         return true;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region Write FC6 
            /// <summary>
            /// функция для записи регистра в ОУ функцией 6 
            /// </summary>
            /// <param name="address"></param>
            /// <param name="start"></param>
            /// <param name="value"></param>
            /// <param name="name"></param>
            /// <returns></returns>
            public bool write1reg(byte address, ushort start, short value, string name)
            {
                //Ensure port is open:
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    // An FC6 request is fixed at 8 bytes: address, 6, register, value, CRC. The
                    // normal reply echoes those same 8 bytes, hence the same size for response.
                    byte[] message = new byte[8];
                    byte[] response = new byte[8];
                    
                    //Put write values into message prior to sending:

                        message[4] = (byte)(value >> 8);
                        // The value is written big-endian at 4 and 5 before Build1Message so the
                        // CRC includes it; -1 goes out as FF FF.
                        message[5] = (byte)(value);

                    //Build outgoing modbus message:
                   Build1Message(address, 6, start, ref message);
                   // Prints the frame in hex to the console before sending, as SendFc16 does.
                   int aa = 0;
                   while (aa < message.Length) 
                       Console.Write(message[aa++].ToString("x2") + " ");
                   Console.WriteLine("");
                    //Send Modbus message to Slave:
                    try
                    {
                        sp.Write(message, 0, message.Length);
                        writelog = message;                       
                        if(address!=0 && address!=255)
                             GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        // The failure text ends with the request bytes as two-digit hex, each
                        // wrapped as ': XX:', so the failed frame can be read back from
                        // modbusStatus.
                        modbusStatus = "Ошибка при записи регистра "+name + ": "+ err.Message+ " | пакет";
                        for (int i = 0; i < message.Length; i++) 
                            modbusStatus = modbusStatus + ": " + message[i].ToString("X2") + ":";
                        return false;
                    }

                    // Reply handling matches SendFc16: no reply for 0 and 255; otherwise success
                    // depends only on the reply CRC.
                    if (address != 0 && address != 255)
                    {
                        //Evaluate message:
                        if (CheckResponse(response))
                        {
                            modbusStatus = "Успешено записан регистр " + name;
                            return true;
                        }
                        else
                        {
                            modbusStatus = "CRC ошибка";
                            return false;
                        }
                    }
                    else
                    {
                        modbusStatus = "Отправлен " + name;
                        return true;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region Read FC3

            /// <summary>
            /// Функция формирующя запрос и посылающая его в прибор и получающая ответ
            /// </summary>
            /// <param name="address">Адрес прибора</param>
            /// <param name="start">Стартовый адрес чтения</param>
            /// <param name="registers">Кол-во регистров для чтения</param>
            /// <param name="values">Массив куда заносятся прочитанные значения</param>
            /// <returns></returns>
            public bool SendFc3(byte address, ushort start, ushort registers, ref short[] values,int holdin,string name)
            {
                    //Ensure port is open:
                    if (sp.IsOpen)
                   {
                     //Clear in/out buffers:
                        sp.DiscardOutBuffer();
                        // The request is 8 bytes: address, holdin as the function code, start and
                        // count big-endian, CRC. The reply expected is 5 + 2 * registers bytes
                        // (address, function, byte count, data, CRC), so 10 registers mean 25
                        // bytes.
                        sp.DiscardInBuffer();
                        //Function 3 request is always 8 bytes:
                       byte[] request = new byte[8];
                        //Function 3 response buffer:
                        byte[] response = new byte[5 + 2 * registers];
                    //Build outgoing modbus message:
                        BuildMessage(address, (byte)holdin, start, registers, ref request);
                        //Send modbus message to Serial Port:
                        try
                        {
                            // The reply is read right after the write with no pause; each of its
                            // bytes must arrive within ReadTimeout.
                            sp.Write(request, 0, request.Length);
                            writelog = request;
                            GetResponse(ref response);
                        }
                        catch (Exception err)
                        {
                            // The error text carries the request frame in hex so the failing
                            // request can be identified.
                            modbusStatus = "Ошибка при чтении "+ name +": "+ err.Message+ " | пакет" ;
                            for (int i = 0; i < request.Length; i++) modbusStatus = modbusStatus + ": " + request[i].ToString("X2") + ":";

                         return false;
                        }
                        //Evaluate message:
                        if (CheckResponse(response))
                        {
                            //Return requested register values:			   
                            for (int i = 0; i < (response.Length - 5) / 2; i++)
                            {
                                // Register i sits at 3 + 2i (high) and 4 + 2i (low): bytes 01 2C
                                // give 300, and FF FF give 0xFF00 = -256 after the shift plus 255
                                // = -1. The count comes from the buffer size, not the reply's byte
                                // count field, and values must hold at least registers entries.
                                values[i] = response[2 * i + 3];
                                values[i] <<= 8;
                                values[i] += response[2 * i + 4];
                            }
                            modbusStatus = "Чтение получилось";
                            return true;
                        }
                        else
                        {
                         modbusStatus = "CRC ошибка";
                         return false;
                        }
                }
            else
                modbusStatus = "Порт не открыт";
            // Reached only when the port is closed, since every path inside the if returns; the
            // unbraced else covers just the status assignment.
            return false;
            }
            #endregion

            #region Write Int32
            /// <summary>
            /// Функция записи числа типа Int32
            /// </summary>
            /// <param name="address"></param>
            /// <param name="start"></param>
            /// <param name="value"></param>
            /// <param name="name"></param>
            /// <returns></returns>
            public bool SendInt32(byte address, ushort start, Int32 value, string name,bool inverse)
            {
                //Ensure port is open:
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    //Message is 1 addr + 1 fcn + 2 start + 2 reg + 1 count + 2 * reg vals + 2 CRC
                    byte[] message = new byte[13];
                    // Writes one 32-bit value as two registers with FC16: a 13-byte frame with
                    // byte count 4 at index 6 and data at 7 to 10; the reply is the 8-byte FC16
                    // acknowledgement.
                    byte[] response = new byte[8];
                    
                   //Read 32 bits cell and invert
                    // BitConverter.GetBytes follows host byte order, which is little-endian on the
                    // platforms .NET Framework runs on, so val_byte[0] holds the least significant
                    // byte.
                    byte[] val_byte = BitConverter.GetBytes(value);
                    //Add bytecount to message:
                    message[6] = 4;
                    //Put write values into message prior to sending:
                    if (inverse == false)
                    {
                        // The default order puts the low 16-bit word first, each word big-endian:
                        // 0x12345678 (val_byte 78 56 34 12) goes out as 56 78 12 34.
                        message[10] = val_byte[2];
                        message[9] = val_byte[3];
                        message[8] = val_byte[0];
                        message[7] = val_byte[1];
                        
                    }
                    else
                    {
                        // With inverse the value is sent fully big-endian: 0x12345678 goes out as
                        // 12 34 56 78.
                        for (int v=0;v<4;v++)
                        {                           
                           message[7 + v] = val_byte[3-v];
                        }
                    }
                    
                    //Build outgoing modbus message:                    
                    BuildMessage(address, 16, start, 2, ref message);
                    //Send Modbus message to Slave:
                    try
                    {
                        sp.Write(message, 0, message.Length);
                        writelog = message;                        
                        // Unlike SendFc16, a reply is always awaited, including for addresses 0
                        // and 255, where a silent device ends in a timeout and false.
                        GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка при записи числа Int: " + err.Message;
                        return false;
                    }
                    //Evaluate message:
                    if (CheckResponse(response))
                    {
                        modbusStatus = "Значение'" + name + "' успешно записано";
                        return true;
                    }
                    else
                    {
                        modbusStatus = "CRC ошибка при получении ответа записи группы регистров";
                        return false;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region Read Int32
            /// <summary>
            /// Функция чтения числа типа Int32
            /// </summary>
            /// <param name="address"></param>
            /// <param name="start"></param>
            /// <param name="value"></param>
            /// <param name="name"></param>
            public bool ReadInt32(byte address, ushort start, ref Int32 value, int holdin, bool inverse,string name)
            {
                //Ensure port is open:
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    // Reads two registers with function holdin and decodes them as one Int32; the
                    // reply is 9 bytes: address, function, byte count, 4 data bytes, CRC.
                    sp.DiscardInBuffer();
                    //Function 3 request is always 8 bytes:
                    byte[] message = new byte[8];
                    //Function 3 response buffer:
                    byte[] response = new byte[9];
                    //Convert integer to byte array:
                    byte[] val_byte = new byte[4];
                    //Build outgoing modbus message:
                    BuildMessage(address, (byte)holdin, start, 2, ref message);
                    //Send modbus message to Serial Port:
                    try
                    {
                        sp.Write(message, 0, message.Length);
                        writelog = message;
                        GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        // The request bytes are appended here in decimal, not in hex as in
                        // SendFc3.
                        modbusStatus = "Ошибка при чтении "+name +" типа Long:" + err.Message+ " | пакет";
                        for (int i = 0; i < message.Length; i++) modbusStatus = modbusStatus + ":" + message[i].ToString() + ":";
                        return false;
                    }
                    //Evaluate message:
                    if (CheckResponse(response))
                    {
                        
                        // Byte order mirrors SendInt32: by default the low word comes first, so
                        // wire bytes 56 78 12 34 at 3 to 6 rebuild 0x12345678 in the little-endian
                        // val_byte that BitConverter reads.
                        if (inverse == false)
                        {
                            val_byte[3] =response[5];
                            val_byte[2] =response[6];
                            val_byte[1] =response[3];
                            val_byte[0] =response[4];
                        }
                        else
                        {
                          for(int i = 6; i > 3; i--) 
                          {
                              // With inverse the four data bytes are taken fully big-endian: wire
                              // 12 34 56 78 gives 0x12345678.
                              val_byte[3] = response[3];
                              val_byte[2] = response[4];
                              val_byte[1] = response[5];
                              val_byte[0] = response[6];
                          }
                        }  
                        // The AND of the four bytes equals 255 only when every byte is 0xFF, so an
                        // all-FF reply reads as 0 instead of -1; any other pattern is converted
                        // normally.
                        if( (response[3]&response[4]&response[5]&response[6])!=255)
                            value = BitConverter.ToInt32(val_byte, 0) ;
                        else 
                            value= 0;
                        
                        modbusStatus = "Чтение Int получилось";
                        return true;
                    }
                    else
                    {
                        modbusStatus = "CRC ошибка";
                        return false;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region Write FC16 For Ushort  Variables
            /// <summary>
            /// Аналогичная 16ая функция только для u short
            /// </summary>
            /// <param name="address"></param>
            /// <param name="start"></param>
            /// <param name="registers"></param>
            /// <param name="values"></param>
            /// <returns></returns>
            public bool SendFc16(byte address, ushort start, ushort registers, ushort[] values,string name)
            {
                //Ensure port is open:
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    // Same frame and reply handling as the short[] overload; only the element type
                    // differs, so 0xFFFF here and -1 there produce the same bytes. This overload
                    // prints nothing to the console.
                    sp.DiscardInBuffer();
                    //Message is 1 addr + 1 fcn + 2 start + 2 reg + 1 count + 2 * reg vals + 2 CRC
                    byte[] message = new byte[9 + 2 * registers];
                    //Function 3 response is 1 addr + 1 fcn + 1 count + 2 * reg vals + 2 CRC
                    byte[] response = new byte[8];
                    
                    //Add bytecount to message:
                    message[6] = (byte)(registers * 2);
                    //Put write values into message prior to sending:
                    for (int i = 0; i < registers; i++)
                    {
                        // Shifting a ushort right brings in no sign bits, so 0xABCD gives AB then
                        // CD.
                        message[7 + 2 * i] = (byte)(values[i] >> 8);
                        message[8 + 2 * i] = (byte)(values[i]);
                    }
                    //Build outgoing modbus message:
                    BuildMessage(address, 16, start, registers, ref message);
                    //Send Modbus message to Slave:
                    try
                    {
                        sp.Write(message, 0, message.Length);
                        writelog = message;
                        if (address != 0 && address != 255)
                            GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка при записи группы регистров: " + err.Message;
                        return false;
                    }
                    if (address != 0 && address != 255)
                    {
                        //Evaluate message:
                        if (CheckResponse(response))
                        {
                            modbusStatus = "Группа регистров '" + name + "' успешно записана";
                            return true;
                        }
                        else
                        {
                            modbusStatus = "CRC ошибка при получении ответа записи группы регистров";
                            return false;
                        }
                    }
                    else
                    {
                        modbusStatus = "Отправлен " + name;
                        return true;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region Write FC33
            /// <summary>
            /// Функция канальной записи для прибора Сигма и Триада
            /// </summary>
            /// <param name="address"></param>
            /// <param name="channal"></param>
            /// <param name="group"></param>
            /// <param name="offset"></param>
            /// <param name="registers"></param>
            /// <param name="values"></param>
            /// <returns></returns>
            public bool SendFc33(byte address, byte channal,byte group,byte offset, byte registers, short[] values, string name)
            {
                //Ensure port is open:
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    // Builds its frame inline rather than with BuildMessage: address, 33, channal,
                    // group, offset, a one-byte register count, two bytes per value, then CRC.
                    sp.DiscardInBuffer();
                    //временная переменная для вычисления CRC
                    byte[] CRC = new byte[2];
                    //Function 33 response is 1 addr + 1 fcn + 1 count + 2 * reg vals + 2 CRC
                    byte[] response = new byte[8];

                    // Length is 8 + 2 * registers: six header bytes, data, two CRC bytes; 3
                    // registers make 14 bytes.
                    byte[] message = new byte[8 + 2 * registers];
                    message[0] = address;
                    message[1] = 33;
                    message[2] = channal;
                    message[3] = group;
                    message[4] = offset;
                    message[5] = registers;
                    //Put write values into message prior to sending:
                    for (int i = 0; i < registers; i++)
                    {
                        // Data starts at index 6, big-endian; values must have at least registers
                        // entries.
                        message[6 + 2 * i] = (byte)(values[i] >> 8);
                        message[7 + 2 * i] = (byte)(values[i]);
                    }

                    // The CRC is computed after the data is in place, so it covers the whole frame
                    // except its own two slots.
                    GetCRC(message, ref CRC);

                    message[message.Length - 2] = CRC[0];
                    message[message.Length - 1] = CRC[1];

                    //Send Modbus message to Slave:
                    try
                    {
                        sp.Write(message, 0, message.Length);
                        writelog = message;
                        // For other addresses an 8-byte reply is read and judged only by its CRC.
                        if (address != 0 && address != 255)
                            GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка при канальной записи  : " + err.Message;
                        return false;
                    }
                    if (address != 0 && address != 255)
                    {
                        //Evaluate message:
                        if (CheckResponse(response))
                        {
                            modbusStatus = "Данные для канала: '" + name + "' успешно записаны";
                            return true;
                        }
                        else
                        {
                            modbusStatus = "CRC ошибка при получении ответа канальной записи";
                            return false;
                        }
                    }
                    else
                    {
                        modbusStatus = "Отправлен " + name;
                        return true;
                    } 
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region Read FC25
            /// <summary>
            /// функция канального чтения для прибора Сигма и Триада
            /// </summary>
            /// <param name="address"></param>
            /// <param name="channal"></param>
            /// <param name="group"></param>
            /// <param name="values"></param>
            /// <returns></returns>
            public bool SendFc25(byte address, byte channal, byte group, ref short[] values,string name)
            {
                if (sp.IsOpen)
                {
                    //Clear in/out buffers:
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    //Function 25 response buffer:
                    byte[] CRC = new byte[2];
                    // The request is 7 bytes: address, 25, channal, group, 0, CRC.
                    byte[] message = new byte[7];
                    // The reply is read as 11 bytes; two 16-bit values are taken from indexes 5-6
                    // and 7-8, big-endian, so values needs at least two entries.
                    byte[] response = new byte[11];
                    //функция заведомо чтения два регистра
                    message[0] = address;
                    message[1] = 25;
                    message[2] = channal;
                    message[3] = group;
                    message[4] = 0;
                    //вычисляем и записываем контрольную сумму
                    GetCRC(message, ref CRC);
                    message[message.Length - 2] = CRC[0];
                    message[message.Length - 1] = CRC[1];

                    try
                    {
                        sp.Write(message, 0, message.Length);
                        writelog = message;
                        if (address != 0 && address != 255)
                            GetResponse(ref response);
                    }
                    catch (Exception err)
                    {
                        modbusStatus = "Ошибка канального чтения: " + err.Message;
                        return false;
                    }
                    if (address != 0 && address != 255)
                    {
                        //Evaluate message:
                        if (CheckResponse(response))
                        {
                            //Return requested register values:
                            values[0] = response[5];
                            // The cast keeps the shift within 16 bits: a high byte 0x80 becomes
                            // -32768 before the low byte is added.
                            values[0] = (short)(values[0] << 8);
                            values[0] +=response[6];
                            values[1] = response[7];
                            values[1] = (short)(values[1] << 8);
                            values[1] +=response[8];
                            modbusStatus = "Данные для канала: '" + name + "' успешно считаны";
                            return true;
                        }
                        else
                        {
                         modbusStatus = "CRC ошибка при получении ответа канального чтения";
                         return false;
                        }
                    }
                    else
                    {
                        
                        // For addresses 0 and 255 no reply is read, and values and modbusStatus
                        // are left as they were.
                        return true;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region printMessages
            /// <summary>
            /// возвращает строку из байт пакета который был отправлен в ОУ
            /// Выбирается основание
            /// </summary>
            /// <param name="basa"></param>
            /// <returns></returns>
            public string printMessageR(int basa)
            {
                
                // Formats the last received buffer with one field per byte, each followed by a
                // space; basa selects the form.
                string message = "";
                try
                {
                    // readlog is the buffer of the last reply GetResponse read.
                    for (int i = 0; i < readlog.Length; i++)
                    {
                        // Base 16 pads to two uppercase digits (0x0A gives "0A"), base 10 has no
                        // padding, and base 2 drops leading zeros (5 gives "101"). Any other base
                        // yields only the separating spaces.
                        if (readlog[i] < 16 && basa == 16) message += "0";
                        if (basa == 16) message += readlog[i].ToString("X");
                        if (basa == 10) message += readlog[i].ToString();
                        if (basa == 2)  message += Convert.ToString(readlog[i], 2);

                        message += " ";
                    }
                    return message;
                }
                catch
                {
                    message = "таймаут";
                    return message;
                }
            }

            /// <summary>
            /// возвращает строку из байт пакета который был отправлен в ОУ
            /// Выбирается основание
            /// </summary>
            /// <param name="basa"></param>
            /// <returns></returns>
            public string printMessageW(int basa)
            {

                string message = "";
                try
                {

                    // Same formatting as printMessageR, over writelog. When writelog is null
                    // (before any write or after clearMessage), reading Length throws
                    // NullReferenceException and the catch returns "таймаут".
                    for (int i = 0; i < writelog.Length; i++)
                    {
                        if (writelog[i] < 16 && basa == 16) message += "0";
                        if (basa == 16) message += writelog[i].ToString("X");
                        if (basa == 10) message += writelog[i].ToString();
                        if (basa == 2) message += Convert.ToString(writelog[i], 2);

                        message += " ";
                    }
                    return message;
                }
                catch
                {
                    message = "таймаут";
                    return message;
                }
            }

            /// <summary>
            /// Resets both logs: writelog to null and readlog to a single zero byte, so
            /// printMessageR(16) then returns "00 " and printMessageW returns "таймаут".
            /// </summary>
            public void clearMessage()
            {
                writelog = null;
                readlog = new byte[1];
            }
            #endregion

            #region restart
            /// <summary>
            /// Команда перезагрузки МОДУЛЯ с задерждкой
            /// </summary>
            /// <param name="adres"></param>
            public void restart(byte adres)
            {
               
                // A minimal 4-byte frame: address, 92, CRC. No buffers are cleared and no reply is
                // read, so any answer stays in the input buffer until the next call discards it.
                byte[] pak = new byte[4];
                
                pak[0] = adres;
                pak[1] = 92;
                
                byte[] CRC=new byte[2];
                GetCRC(pak, ref CRC);
                pak[pak.Length - 2] = CRC[0];
                pak[pak.Length - 1] = CRC[1];
                
                try
                {
                    // Errors only set modbusStatus; the method returns nothing, so callers learn
                    // of a failure only from that text.
                    sp.Write(pak, 0, pak.Length);
                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка при перезапуске: " + err.Message;
                    
                }
            }
            #endregion

            #region Settime
            /// <summary>
            /// Установка времени
            /// </summary>
            /// <param name="adres"></param>
            /// <param name="sTime"></param>
            /// <returns></returns>
            public bool settime(byte adres, DateTime sTime)
            {
               
                //Создание и заполнение менеджера установки времени
                byte[] pak = new byte[13];
                // The frame is 13 bytes: address, 111, two zero bytes, second, minute, hour, day,
                // month, year low byte at 9 and high byte at 10, CRC at 11 and 12. The reply is
                // read as 4 bytes.
                byte[] response = new byte[4];

                pak[0] = adres;
                pak[1] = 111;
                pak[2] = 0;//dlin
                pak[3] = 0;//dlin
                // Each part is cast to byte; only the year needs two bytes, and it is stored low
                // byte first, unlike the big-endian register fields elsewhere.
                pak[4] = (byte)(sTime.Second);
                pak[5] = (byte)(sTime.Minute);
                pak[6] = (byte)(sTime.Hour);
                pak[7] = (byte)sTime.Day;
                pak[8] = (byte)sTime.Month;
                pak[10] = (byte)(sTime.Year >> 8);
                pak[9] = (byte)(sTime.Year);

                byte[] CRC = new byte[2];
                GetCRC(pak, ref CRC);
                pak[pak.Length - 2] = CRC[0];
                pak[pak.Length - 1] = CRC[1];
                //Процедура отправки
                try
                {
                    // Only the input buffer is cleared, and there is no IsOpen check; on a closed
                    // port DiscardInBuffer throws here, and the catch returns false.
                    sp.DiscardInBuffer();
                    sp.Write(pak, 0, pak.Length);
                    GetResponse(ref response);
                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка при записи времени: " + err.Message;
                    return false;
                }

                // Success is judged by the function code 111 coming back in the second reply byte.
                if (response[1] == 111)
                    return true;
                else
                    return false;

            }
            #endregion

            #region CheckMB

            /// <summary>
            /// Функция проверки(эхо) функции 5 и 6  
            /// прибор Триада СГМ и МАП
            /// </summary>
            /// <param name="adres"></param>
            /// <returns></returns>
            public bool CheckMB(byte adres,ushort registr,byte fc)
            {
                // There is no IsOpen check, and these calls sit outside the try, so a closed port
                // makes them throw to the caller instead of returning false.
                sp.DiscardOutBuffer();
                sp.DiscardInBuffer();
                byte[] CRC = new byte[2];
                byte[] pak = new byte[8];
                // Only the first two reply bytes are read; the rest of the reply stays in the
                // input buffer until a later call discards it.
                byte[] response = new byte[2];
                pak[0] = adres;
                pak[1] = fc;
                pak[2] = (byte)(registr >> 8);
                pak[3] = (byte)registr;
                pak[4] = 0;
                // The frame is address, fc, register big-endian, then 00 01 as the data field,
                // then CRC; for fc 6 that data is the register value 1.
                pak[5] = 1;
                GetCRC(pak, ref CRC);
                pak[6] = CRC[0];
                pak[7] = CRC[1];

                //Процедура отправки
                try
                {
                    sp.Write(pak, 0, pak.Length);
                    GetResponse(ref response);
                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка при отправке сообщения: " + err.Message + " | пакет";
                    for (int i = 0; i < pak.Length; i++) modbusStatus = modbusStatus + ":" + pak[i].ToString() + ":";
                    return false;
                }
                // Success means the first reply byte equals the request address; the function code
                // and CRC are not compared.
                if (response[0] == adres)
                {
                    return true;
                }
                else
                    return false;
            }
            #endregion

            #region SendFc55
            /// <summary>
            /// Функция создания файла 
            /// </summary>
            /// <param name="address"></param>
            /// <param name="bytes_file"></param>
            /// <param name="filename"></param>
            /// <param name="size_file"></param>
            /// <returns></returns>
            public bool SendFc55(byte address,byte bytes_file, string filename, ref uint size_file, string name)
            {
                //Ensure port is open:

                        if (sp.IsOpen)
                        {
                            //Clear in/out buffers:
                            sp.DiscardOutBuffer();
                            sp.DiscardInBuffer();
                            // The frame is 6 + bytes_file bytes: address, 85, name length, the
                            // name bytes, a 0 terminator, CRC. A 4-character name gives 10 bytes
                            // with the 0 at index 7.
                            byte[] message = new byte[6 + bytes_file];

                            byte[] response = new byte[8];
                            //временная переменная для вычисления CRC
                            byte[] CRC = new byte[2];

                            message[0] = address;
                            message[1] = 85;
                            message[2] = bytes_file;
                            //Put write values into message prior to sending:
                            for (int i = 0; i < bytes_file; i++)
                            {
                                // Each char is cut to its low 8 bits, so only single-byte
                                // characters go out unchanged; filename must have at least
                                // bytes_file characters.
                                message[3 + i] = (byte)filename[i];
                            }
                            //завершение имени
                            message[3 + bytes_file] = 0;

                            GetCRC(message, ref CRC);

                            message[message.Length - 2] = CRC[0];
                            message[message.Length - 1] = CRC[1];
                            //Send modbus message to Serial Port:
                            try
                            {
                                sp.Write(message, 0, message.Length);
                               // writelog is not updated here, so printMessageW keeps showing the
                               // previous frame.
                               GetResponse(ref response);                                
                            }
                            catch (Exception err)
                            {
                                modbusStatus = "Ошибка при чтении файла " + name + ":" + err.Message + " | пакет";
                                for (int i = 0; i < message.Length; i++) modbusStatus = modbusStatus + ":" + message[i].ToString() + ":";
                                return false;
                            }
                            //Evaluate message:
                            if (CheckResponse(response))
                            {
                                //Return requested register values:
                                size_file = ((uint)response[2] << 24) + ((uint)response[3] << 16) + ((uint)response[4] << 8) + response[5];
                                // Reply bytes 2 to 5 hold the size big-endian, so 00 00 01 00
                                // gives 256. 0xFFFFFFFF (all four bytes FF) is reported as a
                                // missing file and returns false, with size_file already set to
                                // that value.
                                if (size_file != 4294967295)
                                {
                                    modbusStatus = "Чтение файла '" + filename + "' прошло успешно. Длинна файла: " + size_file.ToString() + " байт" + " (" + name + ")";
                                    return true;
                                }
                                else
                                {
                                    modbusStatus = "Файла '" + filename + "' не существует." + "(" + name + ")";
                                    return false;
                                }
                            }
                            else
                            {
                                modbusStatus = "CRC ошибка";
                                return false;
                            }
                        }
                        else
                            modbusStatus = "Порт не открыт";
                        // Reached only for a closed port, since every path inside the if returns.
                        return false;                    
            }
            #endregion

            #region set_interval
            /// <summary>
            /// таймаут между отправкой запроса и получением ответа для чтения архива через ModBus
            /// </summary>
            /// <param name="ms"></param>
            public void set_interval(int ms)
            {
                // Delay in milliseconds that read_arhive sleeps between sending its request and
                // reading the reply; it is 0 until set here.
                this.int_read = ms;
            }
            #endregion

            #region read_arhive
            /// <summary>
            /// Процедура чтения архива для сигма
            /// </summary>
            /// <param name="result"></param>
            /// <returns></returns>
            public bool read_arhive(byte adress, ref byte[] result, int t_porc)
            {
                // Requests a block with function 90 and the 16-bit t_porc, reads a 4-byte header
                // whose bytes 2 and 3 give the data length, then reads exactly that many bytes
                // into a new result array.
                short lenght;
                byte[] message = new byte[6];
                byte[] size = new byte[4];
                byte[] CRC = new byte[2];

                try
                {
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();

                    //сборка запроса
                    message[0] = adress;
                    message[1] = 90;
                    // t_porc goes big-endian into bytes 2 and 3 (message[2] high, message[3] low),
                    // so 0x0102 is sent as 01 02.
                    message[3] = (byte)t_porc;
                    message[2] = (byte)(t_porc >> 8);
                 
                    GetCRC(message, ref CRC);

                    message[message.Length - 2] = CRC[0];
                    message[message.Length - 1] = CRC[1];
                    sp.Write(message, 0, message.Length);
                    // Waits int_read milliseconds, as set by set_interval, before any reply byte
                    // is read.
                    Thread.Sleep(int_read);
                    // Only bytes 2 and 3 of this header are used: 00 10 there means 16 data bytes
                    // follow.
                    GetResponse(ref size);

                    //преобразование кол-ва записей
                    lenght = (short)((size[2] << 8) + size[3]);
                    // A zero length returns false without reading further and without setting
                    // modbusStatus.
                    if (lenght == 0) return false;
                    // result is replaced with a new array of exactly the announced length; the
                    // caller's array is not reused.
                    result = new byte[lenght];

                    //чтение данных
                    GetResponse(ref result);
                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка чтения: "+err.Message;
                    return false;
                }

                return true;
            }       

            #endregion

            #region close_arhc
            /// <summary>
            /// закрытие файла архива
            /// </summary>
            /// <param name="adress"></param>
            public bool close_arhc(byte adress)
            {
                byte[] message = new byte[4];
                byte[] CRC = new byte[2];
                byte[] result = new byte[5];
                // value stays 1 and only appears at the end of the error text.
                short value = 1;


                message[0] = adress;
                // The frame is address, 87, CRC.
                message[1] = 87;

                GetCRC(message, ref CRC);

                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
                try
                {
                    sp.Write(message, 0, message.Length);
                    // SerialPort.Read returns once at least one byte is available and throws
                    // TimeoutException if none arrives within ReadTimeout; the bytes are not
                    // inspected, so true means only that some reply started.
                    sp.Read(result, 0, 5);
                }
                catch
                {
                    modbusStatus = "Ошибка закрытия файла" + value.ToString();
                    return false;
                }
                return true;
            }
            

            #endregion

            #region read_id_device
            /// <summary>
            /// Чтение серийного номера 
            /// </summary>
            /// <param name="adress"></param>
            /// <param name="type_interface"></param>
            /// <param name="id_category"></param>
            /// <param name="id_string"></param>
            /// <param name="Value"></param>
            /// <returns></returns>
            public bool read_id_device(byte adress, byte type_interface, byte id_category, byte id_string, ref string[] Value)
            {
                // Modbus function 43 (read device identification) request of 7 bytes: address, 43,
                // type_interface, id_category, id_string, CRC.
                byte[] message = new byte[7];
                // The first 9 reply bytes are read as a header; index 7 is used as the object
                // count, and index 8 is not used.
                byte[] response = new byte[9];
                byte[] CRC = new byte[2];

                // очистка буфера ОУ
                sp.DiscardInBuffer();
                // These calls run outside the try, so a closed port throws to the caller.
                sp.DiscardOutBuffer();



                message[0] = adress;
                message[1] = 43;
                message[2] = type_interface;
                message[3] = id_category;
                message[4] = id_string;

                GetCRC(message, ref CRC);

                message[message.Length - 2] = CRC[0];
                message[message.Length - 1] = CRC[1];
                try
                {
                    sp.Write(message, 0, message.Length);
                    GetResponse(ref response);
                    byte count = 0;
                    // Per object: a length byte, that many ASCII bytes into Value[i], then one
                    // more byte, which in the standard layout is the next object's id, or the
                    // first CRC byte after the last object. Value must have at least response[7]
                    // entries.
                    for (int i = 0; i < response[7]; i++)
                    {
                        //считывание количества байт строки
                        count = (byte)sp.ReadByte();
                        //создание массива для побайтового ввода
                        byte[] bytes = new byte[count];
                        //чтение строки
                        for (int j = 0; j < count; j++)
                        {
                            bytes[j] = (byte)sp.ReadByte();
                        }
                        // Encoding.ASCII turns bytes above 0x7F into "?".
                        Value[i] = Encoding.ASCII.GetString(bytes, 0, count);
                        sp.ReadByte();
                    }
                }
                catch
                {
                    modbusStatus = "Ошибка чтения идентификатора";
                    return false;
                }
                modbusStatus = "Идентификатор успешно считан";
                return true;
            }
            #endregion

            #region TestSGM130
            /// <summary>
            /// Процедура для тестирования на соответсвие датчика типу датчика 130м
            /// </summary>
            /// <param name="adr"></param>
            /// <returns></returns>
            public bool TestSGM130(byte adr)
            {
                //подготовка массивов
                if (sp.IsOpen)
                {
                    sp.DiscardOutBuffer();
                    sp.DiscardInBuffer();
                    // Sends the 5-byte frame address, 8, 0xAA, CRC and reads 5 bytes back.
                    byte[] message = new byte[5];
                    byte[] response = new byte[5];
                    byte[] CRC = new byte[2];
                    //сборка запроса
                    message[0] = adr;
                    message[1] = 8;
                    message[2] = 0xAA;

                    GetCRC(message, ref CRC);
                    message[message.Length - 2] = CRC[0];
                    message[message.Length - 1] = CRC[1];
                    //чтение
                    try
                    {
                        sp.Write(message, 0, message.Length);
                        GetResponse(ref response);
                        // True only when the reply's last two bytes equal the request's CRC bytes;
                        // a device that echoes the request exactly passes this test.
                        if ((message[3] == response[3]) && (message[4] == response[4])) return true;
                        else return false;
                    }
                    catch (Exception err)
                    {
                        modbusStatus = err.Message;
                        return false;
                    }
                }
                else
                {
                    modbusStatus = "Порт не открыт";
                    return false;
                }
            }
            #endregion

            #region ReadReg

            /// <summary>
            /// Процедура чтения прибора по UDP протоколу лан
            /// </summary>
            /// <param name="IPaddress"> IP адрес</param>
            /// <param name="adres">Адрес</param>
            /// <param name="start">Начальный регистр</param>
            /// <param name="registers">Кол-во регистров для чтения</param>
            /// <param name="values">Данные</param>
            /// <param name="holdin"> Функция 3/4</param>
            /// <param name="name">Имя для диагностики</param>
            /// <param name="udp">Удается ли установить соединение</param>
            /// <returns></returns>
            public bool ReadReg(string IPaddress, int ports, byte adres, ushort start, ushort registers, ref short[] values, int holdin, string name, bool udp)
            {
                try
                {
                    // When udp is false nothing is sent and the method returns true.
                    if (udp)
                    {
                        // A fresh client is made for every call; a ReceiveTimeout of 1000 ms makes
                        // Receive throw a SocketException when no reply comes, which the catch
                        // reports.
                        UDPServer = new UdpClient(IPaddress, ports);
                        UDPServer.Client.ReceiveTimeout = 1000;   // ответ ждём не дольше секунды
                        endp = new IPEndPoint(System.Net.IPAddress.Parse(IPaddress), ports);
                        byte[] message = new byte[12];
                        // MBAP header: transaction id big-endian, protocol id 0, length 6 (unit
                        // id, function, start, count), then the PDU, with no CRC unlike the serial
                        // frames. Id 0x0102 gives 01 02 00 00 00 06.
                        message[0] = (byte)(id_transaction >> 8);
                        message[1] = (byte)(id_transaction);
                        message[2] = 0;
                        message[3] = 0;
                        message[4] = 0;
                        message[5] = 6;
                        message[6] = adres;//1 
                        message[7] = (byte)holdin; //1 
                        message[8] = (byte)(start >> 8);//2 
                        message[9] = (byte)start;
                        message[10] = (byte)(registers >> 8);//2 
                        message[11] = (byte)registers;
                        // id_transaction advances after each frame built by ReadReg, WriteReg and
                        // WriteGroupReg, wrapping from 65535 to 0 in the default unchecked
                        // context; replies are not matched against it.
                        id_transaction++;
                        // Connect sets endp as the default destination for the Send that follows.
                        UDPServer.Connect(endp);

                        UDPServer.Send(message, 12);

                        int q = 0;
                        // Receive throws when no datagram arrives within ReceiveTimeout.
                        byte[] response = UDPServer.Receive(ref endp);
                        // Copying stops at the end of the datagram, after registers values, or at
                        // values.Length, whichever comes first, so a short reply leaves the
                        // remaining entries unchanged.
                        for (int i = 9; i + 1 < response.Length && q < registers && q < values.Length; i+=2)
                        {
                            // With MBAP (7) + function (1) + byte count (1), register data
                            // starts at 9 big-endian, as in SendFc3: wire bytes 00 01 give 1.
                            values[q] = (short)((response[i] << 8) | response[i + 1]);
                            q++;
                        }

                    }
                    // true means a datagram arrived, or udp was false; its transaction id,
                    // function code and byte count are not checked.
                    return true;

                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка при чтении по ip:" + IPaddress + "  " + err.Message;
                    return false;
                }
                finally
                {
                    // The client is closed on every path, including after a timeout.
                    if (UDPServer != null) UDPServer.Close();
                }
            }
            #endregion

            #region WriteReg

            /// <summary>
            /// Процедора записи регистра по UDP
            /// </summary>
            /// <param name="IPaddress"></param>
            /// <param name="adres"></param>
            /// <param name="start"></param>
            /// <param name="registers"></param>
            /// <param name="values"></param>
            /// <param name="udp"></param>
            /// <returns></returns>
            public bool WriteReg(string IPaddress, int ports, byte adres, ushort start, ushort registers, Int16[] values,  bool udp)
            {
                try
                {
                    // The frame is 13 + 2 * registers bytes: the 7-byte MBAP header including unit
                    // id, then function 16, start, count, byte count and data; 2 registers make 17
                    // bytes.
                    byte[] message = new byte[13 + 2 * registers];
                    if (udp)
                    {
                        UDPServer = new UdpClient(IPaddress, ports);
                        UDPServer.Client.ReceiveTimeout = 1000;   // ответ ждём не дольше секунды
                        endp = new IPEndPoint(System.Net.IPAddress.Parse(IPaddress), ports);
                        message[0] = (byte)(id_transaction >> 8);
                        message[1] = (byte)(id_transaction);
                        message[2] = 0;
                        message[3] = 0;
                        // The MBAP length counts unit id, function, start, count, byte count and
                        // data: 7 + 2 * registers, which is 11 for 2 registers.
                        message[4] = (byte)(((7 + 2 * registers) >> 8));
                        message[5] = (byte)(7 + 2 * registers);
                        message[6] = adres;//1 
                        message[7] = 16;   // запись группы регистров
                        message[8] = (byte)(start >> 8);//2 
                        message[9] = (byte)start;
                        message[10] = (byte)(registers >> 8);//2 
                        message[11] = (byte)registers;
                        message[12] = (byte)(registers * 2);//2 

                        for (int i = 0; i < registers; i++)
                        {
                            message[13 + 2 * i] = (byte)(values[i] >> 8);
                            message[14 + 2 * i] = (byte)(values[i]);
                        }
                        id_transaction++;
                        UDPServer.Send(message, 13 + 2 * registers);

                        // The reply's content is discarded; success means only that some datagram
                        // arrived within the 1000 ms timeout.
                        UDPServer.Receive(ref endp);
                    }
                    return true;

                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка при записи по ip:" + IPaddress + "  " + err.Message;
                    return false;
                }
                finally
                {
                    if (UDPServer != null) UDPServer.Close();
                }
            }

           #endregion

            /// <summary>
            /// Процедура записи набора регистров
            /// </summary>
            /// <param name="IPaddress"></param>
            /// <param name="ports"> порт назначения</param>
            /// <param name="adres"></param>
            /// <param name="start"></param>
            /// <param name="registers"></param>
            /// <param name="values"></param>
            /// <param name="udp"></param>
            /// <returns></returns>
            public bool WriteGroupReg(string IPaddress, int ports, byte adres, ushort start, ushort registers, Int16[] values, bool udp)
            {
                try
                {
                    // Handling is identical to WriteReg, including the shared id_transaction
                    // counter and counting any reply datagram as success.
                    byte[] message = new byte[13 + 2 * registers];
                    if (udp)
                    {
                        UDPServer = new UdpClient(IPaddress, ports);
                        UDPServer.Client.ReceiveTimeout = 1000;   // ответ ждём не дольше секунды
                        endp = new IPEndPoint(System.Net.IPAddress.Parse(IPaddress), ports);
                        // Builds the same frame as WriteReg.
                        message[0] = (byte)(id_transaction >> 8);
                        message[1] = (byte)(id_transaction);
                        message[2] = 0;
                        message[3] = 0;
                        message[4] = (byte)(((7 + 2 * registers) >> 8));
                        message[5] = (byte)(7 + 2 * registers);
                        message[6] = adres;//1 
                        message[7] = 16;   // запись группы регистров
                        message[8] = (byte)(start >> 8);//2 
                        message[9] = (byte)start;
                        message[10] = (byte)(registers >> 8);//2 
                        message[11] = (byte)registers;
                        message[12] = (byte)(registers * 2);//2 

                        for (int i = 0; i < registers; i++)
                        {
                            message[13 + 2 * i] = (byte)(values[i] >> 8);
                            message[14 + 2 * i] = (byte)(values[i]);
                        }
                        id_transaction++;
                        UDPServer.Send(message, 13 + 2 * registers);

                        UDPServer.Receive(ref endp);
                    }
                    return true;

                }
                catch (Exception err)
                {
                    modbusStatus = "Ошибка при записи по ip:" + IPaddress + "  " + err.Message;
                    return false;
                }
                finally
                {
                    if (UDPServer != null) UDPServer.Close();
                }
            }
           #region преобразование архивных данных от различных приборов
            /// <summary>
            /// функция преобразования времени в метки для сигма
            /// </summary>
            /// <param name="time"></param>
            /// <returns></returns>
            public string Time_toStringSGM(int time)
            {
                string str;
                string[] temp = new string[6];
                // Unpacks a 32-bit timestamp from the low bits up (seconds 6 bits, minutes 6,
                // hours 5, day 5, month 4, year 6), each printed with at least two digits; time
                // 0x41 gives seconds 01 and minutes 01. The temp entries start as null, and +=
                // treats null as empty.
                temp[0] += (time & 0x3f).ToString("D2"); time >>= 6;

                temp[1] += (time & 0x3f).ToString("D2"); time >>= 6;

                temp[2] += (time & 0x1f).ToString("D2"); time >>= 5;

                temp[3] += (time & 0x1f).ToString("D2"); time >>= 5;

                temp[4] += (time & 0xf).ToString("D2"); time >>= 4;

                // After 26 bits of shifting, the arithmetic >> leaves any sign bits above bit 5,
                // and the 0x3f mask drops them, so a negative int still yields a year field in
                // 0..63.
                temp[5] += (time & 0x3f).ToString("D2");
                //temp отдаём в stroka
                str = ((temp[2])) + ":" + (temp[1]) + ":" + (temp[0]) + " " + (temp[3]) + "." + (temp[4]) + "." + (temp[5]);
                // The layout is "HH:MM:SS DD.MM.YY"; a year field below 9 replaces it with
                // "error", so time 0 returns "error".
                if (Int32.Parse(temp[5]) < 9) str = "error";
                return str;
            }
            
           /// <summary>
            /// Функция преобразования числовой строки в размерности МАП в наборо событий 
           /// </summary>
           /// <param name="value"></param>
           /// <returns></returns>
            public string State_text(short value)
            {
                // Shift binds tighter than &, so each pass tests bit i + 1 and bit 0 is ignored.
                // Value 6 (bits 1 and 2) gives " авария  порог 1".
                string state = "";
                for (int i = 0; i < 8; i++)
                {
                    if ((value >> (i + 1) & 0x1) == 1)
                        state = state + " " + arrEventMAP[i];
                }
                return state;
            }
           /// <summary>
            /// Функция преобразования числовой строки в размерности МАП в набор анализаторов
           /// </summary>
           /// <param name="value"></param>
           /// <returns></returns>
            public string State_MAP_digit(short value)
            {
                // Same bit test as State_text, but it appends the index: value 6 gives "0 1 ", and
                // value 0 gives an empty string.
                string state = "";
                for (int i = 0; i < 8; i++)
                {
                    if ((value >> (i + 1) & 0x1) == 1)
                        state = state + i.ToString() + " ";
                }
                return state;
            }
                #endregion
            
    }
}
