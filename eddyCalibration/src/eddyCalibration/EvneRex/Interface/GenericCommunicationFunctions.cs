using CommunicatorInterface;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO.Ports;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace eddyCalibration.EvneRex.Interface;

/// <summary>
/// Used for the connection establishment and for directly sending bytes
/// instead of using the C# Serialport object directly
/// </summary>
internal struct ConnectionInformation
{
    /// <summary>
    /// The SerialPort is shared by reference with GenericCommunicationFunctions, which copies this
    /// field into its own readonly field, so both act on the same port even though this struct is
    /// copied.
    /// </summary>
    public SerialPort serialPort;
    public JsonObject jsonObject = null;
    public int timeout;
    private readonly ILogger _logger;

    /// <summary>
    /// The baudrate given here is overwritten with 9600 by OpenPort, so a different value has no
    /// lasting effect once the port is opened.
    /// </summary>
    public ConnectionInformation(ILogger logger, string sp, int timeout, int baudrate = 9600)
    {
        _logger = logger;
        Console.WriteLine("Port is: " + sp);
        this.serialPort = new SerialPort(sp, baudrate);
        this.timeout = timeout;
        serialPort.ErrorReceived += ErrorReceivedHandler;
        serialPort.PinChanged += PinChangedHandler;
        serialPort.Disposed += DisposedHandler;
    }

    private void DisposedHandler(object? sender, EventArgs e)
    {
        _logger.LogInformation("Disposed");
    }

    private static void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
    {
        Console.WriteLine("Serial Error: " + e.EventType.ToString());
    }

    /// <summary>
    /// Carrier detect, DSR and break changes are treated as a lost link, but this only writes to
    /// the console and does not raise the API's ConnectionDead event.
    /// </summary>
    private static void PinChangedHandler(object sender, SerialPinChangedEventArgs e)
    {
        Console.WriteLine("Pin Changed: " + e.EventType.ToString());
        if (
            e.EventType == SerialPinChange.CDChanged ||
            e.EventType == SerialPinChange.DsrChanged ||
            e.EventType == SerialPinChange.Break
        )
        {
            Console.WriteLine("Connection disrupted!");
        }
    }
}

/// <summary>
/// Class providing functions that are needed basically allways so no matter
/// the interaction with any of the devices all of these methods will be implemented
/// </summary>
public class GenericCommunicationFunctions
{
    /// <summary>
    /// All the commands are going to be send using the SerialPort object
    /// </summary>
    private readonly SerialPort _serialPort;
    private ConnectionInformation _connectionInformation;

    /// <summary>
    /// JSON getter and setter class for interpreting and creating out of the
    /// received JSON file
    /// </summary>
    private readonly JsonManager _jsonManager;
    private readonly ILogger _logger;

    /// <summary>
    /// Constructor of the communicator class
    /// </summary>
    ///<param name="sp">Serial port address, in the linux style (e.g.: /dev/ttyUSB0)</param>
    ///<param name="timeout">The timeout in case the PC doesn't receive the data before certain time (in s)</param>
    public GenericCommunicationFunctions(string sp, int timeout, ILogger logger)
    {
        _logger = logger;
        _jsonManager = new JsonManager(_logger);
        // ConnectionInformation is a struct held in a field, so later writes such as jsonObject in
        // ReadJSON go to this field's copy, not to any other copy.
        _connectionInformation = new ConnectionInformation(_logger,
            sp: sp,
            timeout: timeout);
        _serialPort = _connectionInformation.serialPort;
    }

    /// <summary>
    /// Opens the selected Port in the serialPort variable and sets some parameters
    /// </summary>
    public bool OpenPort()
    {
        _logger.LogInformation(_serialPort.PortName);
        try
        {
            // Buffers are cleared only after Open, because SerialPort throws on Discard calls
            // while the port is closed; stale bytes from before the open are dropped so the first
            // reply is read from a clean buffer.
            _serialPort.Open();
            _serialPort.DiscardInBuffer();
            _serialPort.DiscardOutBuffer();
            // Line settings are applied after Open and are set to 8N1 at 9600 baud with 1000 ms
            // read and write timeouts, regardless of the constructor arguments.
            _serialPort.BaudRate = 9600;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.ReadTimeout = 1000;
            _serialPort.WriteTimeout = 1000;
            _logger.LogInformation("Port is open: " +_serialPort.IsOpen);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Closes the selected Port in the serialPort variable
    /// </summary>
    public bool ClosePort()
    {
        // Discard throws if the port is not open, so closing an already closed port returns false
        // instead of throwing; a port that fails to discard, as after the device is lost, is
        // still closed.
        if (_serialPort != null)
        {
            try
            {
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
                _serialPort.Close();
                return true;
            }
            catch 
            {
                _serialPort.Close();
                return false;
            }
        }
        return false;
    }

    public bool IsPortOpen()
    {
        return _serialPort.IsOpen;
    }
    
    /// <summary>
    /// The timeout is in seconds, so WaitForBytes(2) spins for up to 2000 ms.
    /// </summary>
    public bool WaitForBytes(int timeout)
    {
        return SpinWait.SpinUntil(() => _serialPort.BytesToRead > 0,
        TimeSpan.FromSeconds(timeout));
    }

    /// <summary>
    /// Waits up to the timeout given at construction, in seconds; the default of 8 from EvneRexAPI
    /// waits up to 8 s for the count to be reached.
    /// </summary>
    public bool WaitForNBytes(int bytes)
    {
        return SpinWait.SpinUntil(() =>
        {
            try
            {
                return _serialPort.BytesToRead >= bytes;
            }
            catch (InvalidOperationException e)
            {
                return false; // Dispose was called. Thats why we need "try"
            }
        }, TimeSpan.FromSeconds(_connectionInformation.timeout));
    }


    /// <summary>
    /// Reads all bytes that are currently in the serialport buffer
    /// </summary>
    public byte[] ReadBytes()
    {
        _logger.LogInformation("Reading bytes now");
        // Bytes arriving after the buffer is sized stay in the port for the next read.
        byte[] bytes = new byte[_serialPort.BytesToRead];
        try
        {
            _serialPort.Read(bytes, 0, bytes.Length);
        }
        catch
        {
            Console.WriteLine("There was an error while reading from the port");
            // On a read failure an empty array is returned, as for bytes that never came.
            return Array.Empty<byte>();
        }
        return bytes;
        
    }

    /// <summary>
    /// Waiting for N bytes to be at the serialport buffer and then reads N bytes from the buffer.
    /// </summary>
    public byte[] ReadNBytes(int bytesToRead)
    {
        // Returns an empty array when the bytes do not arrive in time or cannot be read; callers
        // test for Length 0 to detect a dead link.
        if (WaitForNBytes(bytesToRead))
        {
            byte[] bytes = new byte[bytesToRead];
            try
            {
                // Read may return fewer bytes than requested, but WaitForNBytes has already
                // ensured at least bytesToRead are buffered.
                _serialPort.Read(bytes, 0, bytesToRead);
            }
            catch
            {
                _logger.LogError("There was an error while reading from the port");
                return Array.Empty<byte>();
            }
            return bytes;
            
        }
        else
        {
            print("No bytes we there to be read");
            return Array.Empty<byte>();
        }
    }


    /// <summary>
    /// Starts the datastreaming protocol by first sending the OPCode for Streaming, then it waits for the
    /// first three bytes and reads them. Those three bytes contain the confirmation if the correct OPCode was received
    /// and the length of the data in the form: OP Code: 1 byte, length: 2 Bytes 
    /// </summary>
    public int StartRead()
    {
        int errorCode = -1;
        if (_serialPort != null)
        {
            errorCode = SendOPcode(OPCode.STREAM) ? 0 : 1;
            if (WaitForNBytes(3))
            {
                byte[] responseBytes = ReadNBytes(3);
                // An empty reply means the wait timed out, so the header bytes must not be
                // indexed.
                if (responseBytes.Length < 1)
                    return -1; // Connection error
                print(3); 
                if(responseBytes[0] == (byte)OPCode.STREAM) // OP Code for streaming data received
                {
                    Console.WriteLine("The correct OP code for data streaming was received");
                    // Length is little-endian across bytes 1 and 2: header 03 10 01 gives 0x0110 =
                    // 272 data bytes.
                    int length = ((responseBytes[2] & 255) << 8) | (responseBytes[1] & 255);
                    ReadNBytes(length);
                    // Read_Data is async void and not awaited, so it keeps reading the port stream
                    // in the background after StartRead returns.
                    Read_Data(_serialPort.BaseStream);
                }
                else
                {
                    Console.WriteLine("Wrong OP Code for data streaming");
                    return -2; // Wrong OPCode
                }
            }
            else if (errorCode == 0)
            {
                return -1; // No reply to the stream opcode
            }

        }
        else
        {
            return -3; // Serialport is null
        }
        // errorCode is set to 0 or 1 before this check, so -4 is never returned along this path.
        if (errorCode == -1)
        {
            SendOPcode(OPCode.CLOSE);
            return -4; // Something went wrong and we don't know what
        }

        return errorCode;
    }

    /// <summary>
    /// Sends the TERMINATE OP Code to the hardware to stop the data streaming
    /// If the port is already closed it returns false as the connection failed
    /// and we don't need to open (depends on needs discovered later)
    /// </summary>
    public bool StopRead()
    {
        if (_serialPort != null)
        {
            SendOPcode(OPCode.TERMINATE);
            return true;
        }
        else
        {
            print("Port was already closed when trying to sent close");
            return false;
        }
    }

    /// <summary>
    /// Used for reading data that is streamed until a different OpCode is send (via some other function)
    /// </summary>
    /// <param name="s">The input stream from the Serialport</param>
    private async void Read_Data(Stream s)
    {
        DateTime timeOne = DateTime.Now;
        byte[] Header;

        try
        {
            while (true)
            {
                Header = new byte[3];
                // A frame may arrive across several reads, so each read waits until its whole
                // buffer is filled.
                await s.ReadExactlyAsync(Header, 0, Header.Length);
                // Any header other than the streaming opcode ends the loop; TERMINATE marks the end
                // of streaming.
                if (Header[0] != (byte)OPCode.STREAM)
                    break;
                int length = ((Header[2] & 255) << 8) | (Header[1] & 255);
                byte[] data = new byte[length];
                await s.ReadExactlyAsync(data, 0, data.Length);
                // Each streamed frame carries a float in its first four bytes; a shorter frame
                // holds none and is skipped.
                if (data.Length < 4)
                    continue;
                float value = BitConverter.ToSingle(data, 0);
                // Times the span between a value of 0 and a value of 10000.
                if (value == 0)
                    timeOne = DateTime.Now;
                if (value == 10000)
                    print(DateTime.Now - timeOne);
            }
        }
        catch (Exception e)
        {
            // The port was closed or lost while streaming, which ends the stream; an async void
            // method must not let the exception escape, as that ends the process.
            _logger.LogError(e.Message);
            return;
        }

        if (Header[0] == (byte)OPCode.TERMINATE)
        {
            print("The OPcode for ending the data streaming was received");
        }
        else
        {
            print("A different OPcode then the one for data streaming was received");
        }

    }

    /// <summary>
    /// Writes the bytes to the Serialport
    /// </summary>
    private bool SendData(byte[] data)
    {
        try
        {
            // Builds a space-separated decimal dump of the frame for the log, e.g. "1 0 0 " for a
            // three-byte opcode frame.
            string output = "";
            for(int i =0;i<data.Length;i++)
            {
                output += data[i].ToString() + " ";
            }
            _logger.LogInformation("Sending these bytes to the hardware " + output);
            _serialPort.Write(data, 0, data.Length);
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.StackTrace);
            return false;
        }
    }

    public bool SendOPcode(OPCode opc)
    {
        Trace.WriteLine("Sending OPCode " + opc.ToString());
        _logger.LogInformation("Sending OPCode " + opc.ToString());
        // Every opcode is sent as a three-byte frame with a zero length: opcode, length low byte,
        // length high byte.
        return SendData([(byte)opc, 0, 0]);
    }

    public bool SendCommand(byte command)
    {
        // Command frame: the COMMAND opcode, length 1 in little-endian, then the command byte as
        // the one-byte payload.
        return SendData([
            (byte)OPCode.COMMAND,
            1,
            0,
            command
        ]);
    }
    
    public bool SendCommand(byte command, float value)
    {
        byte[] bytes = BitConverter.GetBytes(value);
        // Length is 1 + 4 = 5 for the command byte plus the float's bytes in machine byte order;
        // the payload stays under 256 bytes, so the high length byte is 0.
        byte[] toSend = new[]
        {
            (byte)OPCode.COMMAND,
            (byte)(1 + bytes.Length),
            (byte)0,
            command
        }.Concat(bytes).ToArray();
        return SendData(toSend);
    }

    public bool SendJson(byte[] bytes)
    {
        // JSON frame: the SEND_JSON opcode then the payload length in little-endian, e.g. 300 bytes
        // gives 02 2C 01; payloads over 65535 bytes have their length truncated.
        byte[] toSend = new[]
        {
            (byte)OPCode.SEND_JSON,
            (byte)(bytes.Length & byte.MaxValue),
            (byte)(bytes.Length >> 8 & byte.MaxValue),
        }.Concat(bytes).ToArray();
        
        return SendData(toSend);
    }

    public bool SendJson()
    {
        Trace.WriteLine("Sending json " + _jsonManager.GetJsonAsString());
        _logger.LogInformation("Sending json " + _jsonManager.GetJsonAsString());
        byte[] json = _jsonManager.JSON2ByteArray();
        byte[] bytesToSend = new[]
        {
            (byte)OPCode.SEND_JSON,
            (byte)(json.Length & byte.MaxValue),
            (byte)(json.Length >> 8 & byte.MaxValue),
        }.Concat(json).ToArray();
        _logger.LogInformation(GetJsonAsString());
        return this.SendData(bytesToSend);
    }

    public bool WriteInitBytes()
    {
        return SendOPcode(OPCode.INIT);
    }

    /// <summary>
    /// Returns the payload length when the reply opcode is 2, 2 for a reply of 254, 1 for a reply
    /// of 6, and 0 for a timeout or any other opcode; callers read a JSON payload only when the
    /// length exceeds 3.
    /// </summary>
    public int WaitForACK()
    {
        byte[] response = ReadNBytes(3);
        if (response.Length == 0)
            return 0;
        
        return response[0] switch
        {
            (byte)OPCode.SEND_JSON => CheckACK(response),
            (byte)OPCode.ACCEPT => 2,
            (byte)OPCode.DENY => 1,
            _ => 0
        };
    }

    private int CheckACK(byte[] data)
    {
        return ((data[2] & 255) << 8) | (data[1] & 255);
    }

    public int ProcessNumPointsValue(byte[] response)
    {
        try
        {
            // Needs at least four bytes, otherwise ToSingle throws and -1 is returned; fractions
            // are truncated, so 12.9 gives 12.
            float num = BitConverter.ToSingle(response, 0);
            if (num < 0)
                return -1;
            return (int)num;
        }
        catch (Exception e)
        {
            Console.WriteLine(e.StackTrace);
            return -1;            
        }
    }

    public bool ReadJSON(int length)
    {
        // A timeout gives an empty array, which is passed on to the parser as it is.
        byte[] data = this.ReadNBytes(length);
        if (_jsonManager.ByteArray2JSON(data))
        {
            _connectionInformation.jsonObject = _jsonManager.GetRootObject();
            return true;
        }
        return false;
    }

    public bool DebugReadJson()
    {
        // Loads debug.txt from the application directory instead of the device, so no port is
        // needed.
        string debugJson = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.txt"));
        if (_jsonManager.String2JSON(debugJson))
        {
            _connectionInformation.jsonObject = _jsonManager.GetRootObject();
            return true;
        }
        return false;
    }
    
    public List<byte> GetJsonAsByteArray()
    {
        return _jsonManager.GetJsonAsByteArray();
    }

    public string GetJsonAsString()
    {
        return _jsonManager.GetJsonAsString();
    }

    public Dictionary<string, string> GetInfoDictionary()
    {
        return _jsonManager.GetInfoDictionary();
    }
    
    public Dictionary<string, byte> GetCommands()
    {
        return _jsonManager.getCommandsDictionary();
    }

    public List<Setting> GetSettings()
    {
        return _jsonManager.getSettingsDictionary();
    }
    public bool SetSettings(List<Setting> settings)
    {
        return _jsonManager.setSettingsDictionary(settings);
    }

    public List<Setting> GetInitialSettingList()
    {
        return _jsonManager.GetInitialSettingList();
    }

    public bool ResetSettings()
    {
        return _jsonManager.SetSettings();
    }
    
    public byte GetCommandValueFromName(string command)
    {
        return _jsonManager.GetCommand(command);
    }

    public void SetCalibrationParameters(float numPoints, float measuringDistance)
    {
        _jsonManager.SetCalibrationParameters(numPoints, measuringDistance);
    }

    public void SetVoltageCalibrationPoints(float numPoints)
    {
        _jsonManager.SetVoltageCalibrationPoints(numPoints);
    }
    public void SetCurrentCalibrationPoints(float numPoints)
    {
        _jsonManager.SetCurrentCalibrationPoints(numPoints);
    }
    public void SetADCCalibrationPoints(float numPoints)
    {
        _jsonManager.SetADCCalibrationPoints(numPoints);
    }
    
    public string GetJsonElementByPropertyName(string propertyName)
        {
            return _jsonManager.GetJsonElementByPropertyName(propertyName, null);
        }
    
    private void print<T>(T a)
    {
    }

    public SettingTag[] ParsePostfixes(string SettingName)
    {
        return _jsonManager.ParsePostfixes(SettingName);
    }
}
