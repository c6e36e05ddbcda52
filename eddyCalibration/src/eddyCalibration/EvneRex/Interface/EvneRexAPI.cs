/*
 * Drives a serial-connected device through a request/reply protocol, and hands framing, port I/O
 * and JSON handling to GenericCommunicationFunctions. Connect opens the port, exchanges
 * KEEP_ALIVE, sends INIT and loads the device's JSON reply. It can then start a background loop
 * that pings every 5 s and raises ConnectionDead when a ping fails. Each command and JSON exchange
 * holds the shared Mutex across its whole send and reply, so replies are not read by the wrong
 * caller; Connect runs without it, before any loop it starts. Disconnect and ClosePort cancel the
 * keep-alive token before taking the mutex, and the settings and JSON accessors never take it.
 */
using System.Diagnostics;
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using Timer = System.Threading.Timer;

namespace eddyCalibration.EvneRex.Interface;

public class EvneRexAPI
{
    private readonly GenericCommunicationFunctions _genericCommunicationFunctions;
    /// <summary>
    /// When true, SendJson returns a random result after a 3 s pause instead of using the port.
    /// </summary>
    private readonly bool DebugMode;
    private readonly ILogger _logger;
    /// <summary>
    /// Set by ConnectionDied when the keep-alive loop fails and cleared by a successful Connect. It
    /// starts false, so IsConnectionAlive reports true before any Connect.
    /// </summary>
    private bool _connectionDead;
    public delegate void ConnectionDiedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Raised from the keep-alive task, so handlers run on a thread-pool thread rather than the
    /// caller's thread. The constructor subscribes a logging handler, and SetListener adds more.
    /// </summary>
    public event ConnectionDiedEventHandler ConnectionDead;
    
    /// <summary>
    /// System.Threading.Mutex belongs to the thread that acquired it, and that thread may acquire
    /// it again, so the string overload of SendCommand can call the byte overload while holding it.
    /// Every WaitOne needs a matching ReleaseMutex on the same thread.
    /// </summary>
    Mutex Mutex = new Mutex();

    /// <summary>
    /// Cancelled by Disconnect and ClosePort to end the keep-alive loop that Connect started.
    /// </summary>
    CancellationTokenSource _keepAlive = new CancellationTokenSource();
    
    /// <summary>
    /// timeout is in seconds and bounds each wait for reply bytes. The port is created here but is
    /// only opened by Connect.
    /// </summary>
    public EvneRexAPI(ILogger logger, string sp, int timeout = 8, bool debugMode = false)
    {
        _logger = logger;
        DebugMode = debugMode;
        _genericCommunicationFunctions =
            new GenericCommunicationFunctions(sp: sp, timeout: timeout, logger: _logger);
        ConnectionDead += EventTester;
        Trace.WriteLine("API created");
    }

    private void EventTester(object sender, EventArgs ea)
    {
        _logger.LogInformation("Event fired in API class");
    }
    
    #region Debug
    
    public bool DebugConnect()
    {
        return _genericCommunicationFunctions.DebugReadJson();
    }

    /// <summary>
    /// Blocks the caller for 3 s and returns the given result unchanged; SendJson uses it in debug
    /// mode.
    /// </summary>
    public bool DebugCommunicate(bool result)
    {
        Thread.Sleep(3000);
        return result;
    }
    #endregion

    #region Generic

    /// <summary>
    /// Returns false when any step fails: the port does not open, no KEEP_ALIVE send succeeds
    /// within 3 s, the keep-alive reply is missing or wrong, the INIT send fails, or the JSON does
    /// not parse.
    /// </summary>
    public bool Connect(bool KeepAliveEnabled)
    {
        if (_genericCommunicationFunctions.OpenPort())
        {
            // SpinUntil repeats the send until a write succeeds or 3000 ms pass. It does not wait
            // for the reply; ReadNBytes below does that, using the constructor timeout.
            bool waitForOK = SpinWait.SpinUntil(() =>
            {
                return _genericCommunicationFunctions.SendOPcode(OPCode.KEEP_ALIVE);
            }, 3000);
            if (waitForOK)
            {
                byte[] response = _genericCommunicationFunctions.ReadNBytes(3);
                foreach (var b in response)
                {
                    _logger.LogInformation(b.ToString());
                }
                // The device must answer the keep-alive with KEEP_ALIVE before INIT is sent; the
                // INIT reply's length field then gives the size of the device's JSON description.
                if (response.Length > 0 && response[0] == (byte)OPCode.KEEP_ALIVE &&
                    _genericCommunicationFunctions.SendOPcode(OPCode.INIT))
                {
                    // For an INIT reply of SEND_JSON with length bytes 2C 01 this yields 300, and
                    // ReadJSON then reads 300 bytes; a missing reply gives 0.
                    var length = _genericCommunicationFunctions.WaitForACK();
                    if (_genericCommunicationFunctions.ReadJSON(length))
                    {
                        if (KeepAliveEnabled)
                        {
                            // A fresh source replaces the one that an earlier Disconnect or
                            // ClosePort cancelled. It is assigned before Task.Run, so the new loop
                            // captures the new token.
                            _keepAlive = new CancellationTokenSource();
                            Task.Run(SendKeepAlive);
                        }
                        _logger.LogInformation(_genericCommunicationFunctions.GetJsonAsString());
                        _connectionDead = false;
                        return true;
                    }
                }
            }
        }
        return false;
    }

    public bool Disconnect()
    {
        
        // The keep-alive loop is stopped, and CLOSE is sent while holding the mutex so it cannot
        // interleave with a keep-alive exchange.
        _keepAlive.Cancel();
        Mutex.WaitOne();
        if (_genericCommunicationFunctions.SendOPcode(OPCode.CLOSE))
        {
            Mutex.ReleaseMutex();
            return _genericCommunicationFunctions.ClosePort();        
        }
        Mutex.ReleaseMutex();
        _logger.LogInformation("Error sending");
        // When CLOSE cannot be sent, the port is still closed, and the result is true only if the
        // keep-alive loop has already marked the link dead.
        _genericCommunicationFunctions.ClosePort();
        return _connectionDead;
    }

    public void SendKeepAlive()
    {
        // Each iteration holds the mutex across the send and the three-byte reply, then sleeps 5 s
        // without it so commands can run in between. The loop ends once the token that was current
        // when it started is cancelled.
        CancellationToken stop = _keepAlive.Token;
        while (true)
        {
            // The cancellation check comes after the mutex is acquired. A Disconnect that already
            // holds the mutex therefore finishes sending CLOSE before the loop sees the cancel and
            // exits.
            Mutex.WaitOne();
            if (stop.IsCancellationRequested)
            {
                Mutex.ReleaseMutex();
                break;
            }
            try
            {
                if (_genericCommunicationFunctions.SendOPcode(OPCode.KEEP_ALIVE))
                {
                    byte[] response = _genericCommunicationFunctions.ReadNBytes(3);
                    // Released before the reply is judged, so the ConnectionDied handlers and the
                    // 5 s delay do not block commands.
                    Mutex.ReleaseMutex();
                    if (response.Length == 0 || response[0] != (byte)OPCode.KEEP_ALIVE)
                    {
                            ConnectionDied();
                            Debug.WriteLine("Wrong OPCode received in response to keep alive");
                            _logger.LogInformation("Wrong OPCode received in response to keep alive");
                            break;
                    }
                    else
                    {
                        Debug.WriteLine("Connection alive");
                        _logger.LogInformation("Connection alive");
                        Task.Delay(5000).Wait();
                    }
                }
                else
                {
                    Mutex.ReleaseMutex();
                    ConnectionDied();
                    _logger.LogInformation("Error when trying to send the keep alive OPCode to the hardware");
                    break;
                }
            }
            catch (Exception ex)
            {
                Mutex.ReleaseMutex();
                ConnectionDied();
                _logger.LogError(ex.StackTrace);
                break;
            }
        }
    }

    /// <summary>
    /// The link is marked dead before the event is raised, so handlers that call IsConnectionAlive
    /// see false.
    /// </summary>
    private void ConnectionDied()
    {
        _connectionDead = true;
        _logger.LogInformation("Invoking ConnectionDied event");
        ConnectionDead?.Invoke(this, EventArgs.Empty);
    }

    public void StartRead()
    {
        _genericCommunicationFunctions.StartRead();
    }
    public void StopRead()
    {
        _genericCommunicationFunctions.StopRead();
    }
    #endregion
    
    #region API
    
    public bool ClosePort()
    {
        // The keep-alive loop is stopped, and TERMINATE is sent while holding the mutex so it
        // cannot interleave with a keep-alive exchange.
        _keepAlive.Cancel();
        Mutex.WaitOne();
        if (_genericCommunicationFunctions.IsPortOpen())
        {
            _genericCommunicationFunctions.SendOPcode(OPCode.TERMINATE);
        }
        Mutex.ReleaseMutex();
        return _genericCommunicationFunctions.ClosePort();
    }
    
    /// <summary>
    /// WaitForACK maps the reply: a SEND_JSON header yields its payload length, ACCEPT yields 2,
    /// DENY yields 1, and anything else or no reply yields 0. A length above 3 is read and parsed
    /// as the device's new JSON; for example, a header of 02 2C 01 reads 300 bytes. A 2 returns
    /// true, and DENY or no reply returns false.
    /// </summary>
    public bool SendCommand(byte command, float value)
    {
        Mutex.WaitOne();
        try
        {
            if (_genericCommunicationFunctions.SendCommand(command, value))
            {
                int res = _genericCommunicationFunctions.WaitForACK();
                if (res > 3)
                {
                    bool valToBeReturned = _genericCommunicationFunctions.ReadJSON(res);
                    Mutex.ReleaseMutex();
                    return valToBeReturned;            
                }
                else if (res == 2)
                {
                    Mutex.ReleaseMutex();
                    return true;
                }
                else
                {
                    Mutex.ReleaseMutex();
                    return false;
                }
            } else
            {
            Mutex.ReleaseMutex();
            return false;
            }
        }
        catch
        {
            // An exception on the port must not leave the mutex held, or the keep-alive loop and
            // every later request would wait for it forever.
            Mutex.ReleaseMutex();
            throw;
        }
    }

    /// <summary>
    /// The same exchange as the byte overload, but the name is first resolved through the loaded
    /// JSON. The lookup runs inside the try, so if it throws the mutex is still released.
    /// </summary>
    public bool SendCommand(string commandName, float value)
    {
        Mutex.WaitOne();
        try
        {
            byte command = _genericCommunicationFunctions.GetCommandValueFromName(commandName);
            if (_genericCommunicationFunctions.SendCommand(command, value))
            {
                int res = _genericCommunicationFunctions.WaitForACK();
                if (res > 3)
                {
                    bool valToBeReturned = _genericCommunicationFunctions.ReadJSON(res);
                    Mutex.ReleaseMutex();
                    return valToBeReturned;            
                }
                else if (res == 2)
                {
                    Mutex.ReleaseMutex();
                    return true;
                }
                else
                {
                    Mutex.ReleaseMutex();
                    return false;
                }
            } else
            {
            Mutex.ReleaseMutex();
            return false;
            }
        }
        catch
        {
            Mutex.ReleaseMutex();
            throw;
        }
    }
    
    /// <summary>
    /// Sends the command byte with no value, as a four-byte frame, and reads the reply by the same
    /// rules as the overloads that take a value.
    /// </summary>
    public bool SendCommand(byte command)
    {
        Mutex.WaitOne();
        try
        {
            if (_genericCommunicationFunctions.SendCommand(command))
            {
                int res = _genericCommunicationFunctions.WaitForACK();
                if (res > 3)
                {
                    bool valToBeReturned = _genericCommunicationFunctions.ReadJSON(res);
                    Mutex.ReleaseMutex();
                    return valToBeReturned;            
                }
                else if (res == 2)
                {
                    Mutex.ReleaseMutex();
                    return true;
                }
                else
                {
                    Mutex.ReleaseMutex();
                    return false;
                }
            } else
            {
            Mutex.ReleaseMutex();
            return false;
            }
        }
        catch
        {
            Mutex.ReleaseMutex();
            throw;
        }
    }

    /// <summary>
    /// Takes the mutex and then takes it again inside SendCommand(byte). The owning thread may
    /// re-acquire it, and the two releases balance the two waits.
    /// </summary>
    public bool SendCommand(string command)
    {
        Mutex.WaitOne();
        try
        {
            bool retVal = SendCommand(_genericCommunicationFunctions.GetCommandValueFromName(command));
            Mutex.ReleaseMutex();
            return retVal;
        }
        catch
        {
            Mutex.ReleaseMutex();
            throw;
        }
    }

    /// <summary>
    /// Sends the JSON currently held in memory, including any settings changed since it was read.
    /// Success needs a SEND_JSON reply longer than 3 bytes that parses, so a bare ACCEPT counts as
    /// failure. In debug mode Next(100) &lt; 50 makes half of the possible draws return true, and
    /// nothing is written to the port.
    /// </summary>
    public bool SendJson()
    {
        if (DebugMode)
        {
            int random = new Random().Next(100);
            return DebugCommunicate(random < 50);
        }
        Mutex.WaitOne();
        try
        {
            _genericCommunicationFunctions.SendJson();
            var response = _genericCommunicationFunctions.WaitForACK();
            if (response > 3)
            {
                bool retVal = _genericCommunicationFunctions.ReadJSON(response);
                Mutex.ReleaseMutex();
                return retVal;
            }
            Mutex.ReleaseMutex();
            return false;
        }
        catch
        {
            Mutex.ReleaseMutex();
            throw;
        }
    }
    

    /// <summary>
    /// Frames the caller's raw bytes as a SEND_JSON payload; the reply rule is the same as in the
    /// parameterless overload.
    /// </summary>
    public bool SendJson(byte[] bytes)
    {
        Mutex.WaitOne();
        try
        {
            _genericCommunicationFunctions.SendJson(bytes);
            var response = _genericCommunicationFunctions.WaitForACK();
            if (response > 3)
            {
                bool retVal = _genericCommunicationFunctions.ReadJSON(response);
                Mutex.ReleaseMutex();
                return retVal;
            }

            Mutex.ReleaseMutex();
            return false;
        }
        catch
        {
            Mutex.ReleaseMutex();
            throw;
        }
    }

    public Dictionary<string, byte> GetCommands()
    {
        return _genericCommunicationFunctions.GetCommands();
    }

    
    #endregion

    #region Settings

    /// <summary>
    /// The settings accessors and calibration setters pass straight to
    /// GenericCommunicationFunctions without the mutex. Changes made through them reach the device
    /// when SendJson serialises the manager's JSON.
    /// </summary>
    public List<Setting> GetSettings()
    {
        _logger.LogInformation("Getting settings");
        return _genericCommunicationFunctions.GetSettings();
    }

    public bool SetSettings(List<Setting> settings)
    {
        return _genericCommunicationFunctions.SetSettings(settings);
    }
    
    public bool ResetSettings()
    {
        return _genericCommunicationFunctions.ResetSettings();
    }

    public List<Setting> GetInitialSettingList()
    {
        return _genericCommunicationFunctions.GetInitialSettingList();
    }
    
    public void SetCalibrationParameters(float numPoints, float measuringDistance)
    {
        _genericCommunicationFunctions.SetCalibrationParameters(numPoints, measuringDistance);
    }
    public void SetVoltageCalibrationPoints(float numPoints)
    {
        _genericCommunicationFunctions.SetVoltageCalibrationPoints(numPoints);
    }
    public void SetCurrentCalibrationPoints(float numPoints)
    {
        _genericCommunicationFunctions.SetCurrentCalibrationPoints(numPoints);
    }
    public void SetADCCalibrationPoints(float numPoints)
    {
        _genericCommunicationFunctions.SetADCCalibrationPoints(numPoints);
    }
    #endregion

    #region Json
    
    public List<byte> GetJsonAsByteArray()
    {
        return _genericCommunicationFunctions.GetJsonAsByteArray();
    }
    public string GetJsonAsString()
    {
        return _genericCommunicationFunctions.GetJsonAsString();
    }

    public Dictionary<string, string> GetInfoDictionary()
    {
        return _genericCommunicationFunctions.GetInfoDictionary();
    }
    
    public string GetJsonElementByPropertyName(string propertyName)
    {
        return _genericCommunicationFunctions.GetJsonElementByPropertyName(propertyName);
    }
    
    public bool IsDebugMode() {
        return DebugMode;
    }

    /// <summary>
    /// Each call adds one more handler and none is ever removed, so a listener registered twice
    /// runs twice per event.
    /// </summary>
    public void SetListener(Action<object, EventArgs> onConnectionDied)
    {
        ConnectionDead += onConnectionDied.Invoke;
    }

    public SettingTag[] ParsePostfixes(string SettingName)
    {
        return _genericCommunicationFunctions.ParsePostfixes(SettingName);
    }
    #endregion

    /// <summary>
    /// If the previous owning thread ended without releasing the mutex, WaitOne throws
    /// AbandonedMutexException, but the calling thread still owns the mutex. After logging, the
    /// caller carries on as if the wait had succeeded and must release it.
    /// </summary>
    private void CustomWaitOne()
    {
        
        try
        {
            Mutex.WaitOne();
        }
        catch (AbandonedMutexException mutexException)
        {
            _logger.LogInformation("Mutex got aquired by a thread, while the thread that had it beforehand got killed without releasing it");
            _logger.LogInformation(mutexException.ToString());
        }
        
    }

    /// <summary>
    /// Only the keep-alive loop marks the link dead, so with keep-alive disabled this stays true
    /// after Connect whatever happens on the port.
    /// </summary>
    public bool IsConnectionAlive()
    {
        return !_connectionDead;
    }
}
