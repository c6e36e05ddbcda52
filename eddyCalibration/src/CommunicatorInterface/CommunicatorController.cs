/*
 * Guards every call into EvneRexAPI with a setup flag, so until Setup reports a successful connect
 * each other method returns its failure value (false, -1, "" or an empty dictionary) without using
 * the API. Setup replaces the API instance on each call, and later calls act on that newest
 * instance. Commands reach the device in two ways: by name, checked against the command dictionary
 * the API reports, or by a Payload value cast straight to its byte. Starting a calibration writes
 * the point counts into the API's JSON, sends that JSON and then sends the start command.
 */
using Microsoft.Extensions.Logging;

namespace CommunicatorInterface
{
     /// <summary>
     /// Wraps EvneRexAPI behind integer and bool results; every call returns a failure value
     /// until Setup has connected.
     /// </summary>
     public class CommunicatorController
    {
        /// <summary>
        /// Replaced on every Setup; after a failed connect it holds an unconnected instance, which
        /// the setup flag keeps from being used.
        /// </summary>
        private eddyCalibration.EvneRex.Interface.EvneRexAPI _EvneRexAPI;
        /// <summary>
        /// True only after the latest Setup connected; every public method except Setup checks it
        /// before touching the API.
        /// </summary>
        private bool setup;

        private readonly Microsoft.Extensions.Logging.ILogger<CommunicatorController> _logger;

        public CommunicatorController(Microsoft.Extensions.Logging.ILogger<CommunicatorController> logger)
        {
            _logger = logger;
            setup = false;
        }

#pragma warning disable CA1416 // Validate platform compatibility
        /// <summary>
        /// Returns 0 on a successful connect and -2 otherwise; the connection of an earlier Setup
        /// is closed first, and a failure leaves the controller not set up.
        /// </summary>
        public int Setup(string port = "")
        {
            // The null-conditional call lets the very first Setup skip this step; the result of
            // Disconnect is not checked.
            _EvneRexAPI?.Disconnect();
            _EvneRexAPI = new eddyCalibration.EvneRex.Interface.EvneRexAPI(_logger, port, 8, false);
            if (_EvneRexAPI.Connect(false))
            {
                setup = true;
                return 0;
            }
            else
            {
                setup = false;
                return -2;
            }
        }

        /// <summary>
        /// If you're using this function on something other than Windows, you'll get a warning (which we ignore)
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        public bool StartCalibration(Payload payload, float numPoints, float measuringDistance = 0)
        {
            if (setup)
            {
                // Payloads other than the four start kinds fall to default and return false before
                // anything is sent; measuringDistance is only written for
                // Payload.StartCalibration.
                switch (payload)
                {
                    case Payload.StartCalibration:
                        _EvneRexAPI.SetCalibrationParameters(numPoints, measuringDistance);
                        break;
                    case Payload.StartOutputVoltageCalibration:
                        _EvneRexAPI.SetVoltageCalibrationPoints(numPoints);
                        break;
                    case Payload.StartOutputCurrentCalibration:
                        _EvneRexAPI.SetCurrentCalibrationPoints(numPoints);
                        break;
                    case Payload.StartInputADCCalibration:
                        _EvneRexAPI.SetADCCalibrationPoints(numPoints);
                        break;
                    default:
                        return false;

                }
                // The JSON holding the new point count goes out before the start command, and only
                // the command's result is returned, since SendJson's result is ignored.
                _EvneRexAPI.SendJson();
                return _EvneRexAPI.SendCommand((byte)payload);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when Disconnect succeeds, -6 when it fails and -1 before a successful Setup;
        /// the setup flag itself is left unchanged.
        /// </summary>
        public int TerminateConnection()
        {
            if (setup)
            {
                if (!_EvneRexAPI.Disconnect())
                {
                    return -6;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return -1;
            }
        }


#pragma warning restore CA1416 // Validate platform compatibilit
        /// <summary>
        /// Before Setup a new empty dictionary is returned on each call rather than null.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, byte> GetCommands()
        {
            if (setup)
            {
                return _EvneRexAPI.GetCommands();
            }
            return new System.Collections.Generic.Dictionary<string, byte>() ;
        }

        public bool SendCommand(string command)
        {
            if (setup)
            {
                // A name is sent only if it matches a key exactly (ordinal, case-sensitive); an
                // unknown name returns false with nothing sent or logged.
                foreach (string key in _EvneRexAPI.GetCommands().Keys)
                {
                    if(key == command)
                    {
                        _logger.LogInformation(("Command " + command + " was in the dictionary"));
                        return _EvneRexAPI.SendCommand(command);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same name check as the one-argument overload, then passes the value along with
        /// the name.
        /// </summary>
        public bool SendCommand(string command, float value)
        {
            if (setup)
            {
                foreach (string key in _EvneRexAPI.GetCommands().Keys)
                {
                    if (key == command)
                    {
                        _logger.LogInformation(("Command " + command + " was in the dictionary"));
                        return _EvneRexAPI.SendCommand(command, value);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Send command, bypasses UI being up to date with _EvneRexAPI timings
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        public bool SendCommand(Payload payload)
        {
            if (setup)
            {
                // The enum value is cast to its byte and sent without checking it against the
                // device's command dictionary.
                return _EvneRexAPI.SendCommand((byte)payload);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Like SendCommand(Payload), but the value travels with the byte, again with no dictionary
        /// check.
        /// </summary>
        public bool SendCommand(Payload payload, float value)
        {
            if (setup)
            {
                return _EvneRexAPI.SendCommand((byte)payload, value);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Before Setup this gives "", as for a name that is not found.
        /// </summary>
        public string GetJsonElementByPropertyName(string propertyName)
        {
            if (setup)
            {
                return _EvneRexAPI.GetJsonElementByPropertyName(propertyName);
            }
            return "";
        }
    }
}
