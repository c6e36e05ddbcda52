// Stand-in for the eddy-current sensor, which is a device and is not rebuilt here. It makes a
// pseudo-terminal pair with socat, serves one end with the framed protocol of OPCode.cs (an
// opcode, a two-byte little-endian length, a payload) and offers the other end as the serial
// port that EvneRexAPI opens. It answers from the JSON description it holds.
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using eddyCalibration.EvneRex.Interface;

namespace DeviceStandIn;

public sealed class SensorStandIn : IDisposable
{
    private readonly Process _socat;
    private readonly FileStream _device;
    private float _streamed;

    /// <summary>The port to open; the stand-in serves the other end of the pair.</summary>
    public string Port { get; }

    /// <summary>The JSON description, replaced by each SEND_JSON.</summary>
    public string Description { get; private set; }

    /// <summary>Set to false to let the device fall silent, as when the link is lost.</summary>
    public bool Answering { get; set; } = true;

    /// <summary>The payload length of each streamed frame: a float's four bytes, or fewer.</summary>
    public int StreamedLength { get; set; } = 4;

    /// <summary>The number of frames received so far.</summary>
    public int Received { get; private set; }

    public SensorStandIn(string description, string port)
    {
        Description = description;
        Port = port;
        string deviceEnd = port + ".device";
        File.Delete(port);
        File.Delete(deviceEnd);
        _socat = Process.Start("socat", [$"pty,raw,echo=0,link={port}", $"pty,raw,echo=0,link={deviceEnd}"]);
        if (!SpinWait.SpinUntil(() => File.Exists(port) && File.Exists(deviceEnd), 5000))
            throw new InvalidOperationException("socat made no pseudo-terminal pair");
        _device = new FileStream(deviceEnd, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        try
        {
            byte[] header = new byte[3];
            while (true)
            {
                _device.ReadExactly(header);
                byte[] payload = new byte[header[1] | header[2] << 8];
                _device.ReadExactly(payload);
                Received++;
                if (Answering)
                    Answer(header[0], payload);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // The pair was closed.
        }
    }

    private void Answer(byte opcode, byte[] payload)
    {
        switch ((OPCode)opcode)
        {
            case OPCode.KEEP_ALIVE:
                Write([(byte)OPCode.KEEP_ALIVE, 0, 0]);
                break;
            case OPCode.SEND_JSON:
                Description = Encoding.ASCII.GetString(payload);
                WriteDescription();
                break;
            case OPCode.INIT:
                WriteDescription();
                break;
            case OPCode.COMMAND: // accepted when its byte is one of the description's Commands
                bool known = JsonNode.Parse(Description)!["Commands"]!.AsObject()
                    .Any(command => command.Value!.GetValue<double>() == payload[0]);
                Write([(byte)(known ? OPCode.ACCEPT : OPCode.DENY), 0, 0]);
                break;
            case OPCode.STREAM: // three frames carrying floats, a byte a millisecond as a slow line delivers them
                for (int frame = 0; frame < 3; frame++)
                    foreach (byte b in (byte[])[(byte)OPCode.STREAM, (byte)StreamedLength, 0, .. BitConverter.GetBytes(_streamed++)[..StreamedLength]])
                    {
                        Write([b]);
                        Thread.Sleep(1);
                    }
                break;
            case OPCode.TERMINATE:
                Write([(byte)OPCode.TERMINATE, 0, 0]);
                break;
            // CLOSE gets no answer.
        }
    }

    private void WriteDescription()
    {
        byte[] json = Encoding.ASCII.GetBytes(Description);
        Write([(byte)OPCode.SEND_JSON, (byte)json.Length, (byte)(json.Length >> 8), .. json]);
    }

    private void Write(byte[] frame)
    {
        _device.Write(frame);
        _device.Flush();
    }

    /// <summary>Blocks until socat ends.</summary>
    public void WaitForExit() => _socat.WaitForExit();

    public void Dispose()
    {
        _socat.Kill();
        _socat.WaitForExit();
        _device.Dispose();
    }
}
