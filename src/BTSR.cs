/*
 * Loads serial settings from a JSON file and polls a list of ADAM4055 modules over Modbus ASCII on
 * a background thread, keeping each module's latest 8 DI and 8 DO bits. Save rewrites the file and
 * calls Apply, which swaps in a new port and module array that the poller picks up on its next
 * loop. MotorLed is derived from the module whose id equals Moter_SiteId.
 */
using System.IO.Ports;
using System.Text.Json;

namespace BTSR;

public record Settings(string PortName, int BaudRate, int[] SiteIds, int Moter_SiteId);

public class BTSR(string file)
{
    public Modbus Modbus = new(JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)));

    public void Save(Settings settings)
    {
        File.WriteAllText(file, JsonSerializer.Serialize(settings));
        Modbus.Apply(settings);
    }
}

public record Led(int Value);

public record ADAM4055(int SiteId)
{
    public int[] DI, DO;
}

public class Modbus
{
    public SerialPort ModBus_ASCII = new();
    public ADAM4055[] ADAM4055;
    public Settings Settings;
    public int Moter_SiteId => Settings.Moter_SiteId;
    /// <summary>
    /// Takes bit 0 of DI from the module matching Moter_SiteId, and gives 0 when no such module
    /// exists or its last read failed.
    /// </summary>
    public Led MotorLed => new(ADAM4055.FirstOrDefault(a => a.SiteId == Moter_SiteId)?.DI?[0] ?? 0);

    public Modbus(Settings settings)
    {
        Apply(settings);
        new Thread(Poll) { IsBackground = true }.Start();
    }

    public void Apply(Settings settings)
    {
        ModBus_ASCII.Close();
        ModBus_ASCII = new(settings.PortName, settings.BaudRate) { NewLine = "\r\n", ReadTimeout = 200 };
        // New modules start with null DI and DO until their first successful read.
        ADAM4055 = [.. settings.SiteIds.Select(id => new ADAM4055(id))];
        Settings = settings;
    }

    private void Poll()
    {
        while (true)
        {
            // Poll works on its own snapshot, so the catch closes the same port that failed even
            // if Apply swaps in another one meanwhile.
            var port = ModBus_ASCII;
            try
            {
                if (!port.IsOpen)
                    port.Open();
                foreach (var a in ADAM4055)
                    (a.DI, a.DO) = Read(port, a.SiteId);
                Thread.Sleep(100);
            }
            catch (Exception)
            {
                // On any failure, every module's state is cleared and the loop waits 1 s before
                // reopening.
                port.Close();
                foreach (var a in ADAM4055)
                    (a.DI, a.DO) = (null, null);
                Thread.Sleep(1000);
            }
        }
    }

    private static (int[], int[]) Read(SerialPort port, int siteId)
    {
        // This is function 1, reading 24 bits from address 0. For site 1 the bytes sum to 26, so
        // the LRC is 0xE6 and the frame is ":010100000018E6".
        byte[] request = [(byte)siteId, 1, 0, 0, 0, 24];
        port.DiscardInBuffer();
        port.WriteLine(":" + Convert.ToHexString([.. request, Lrc(request)]));
        try
        {
            var reply = Convert.FromHexString(port.ReadLine().TrimStart(':'));
            // The seven bytes are site, function, byte count, three data bytes and the LRC. Adding
            // the LRC into the sum makes it 0.
            if (reply.Length == 7 && reply[0] == siteId && reply[1] == 1 && Lrc(reply) == 0)
                return (Bits(reply[3]), Bits(reply[5]));
        }
        catch (Exception e) when (e is TimeoutException or FormatException) { }
        // Timeouts, bad hex and mismatched replies give nulls. Other exceptions reach Poll's
        // catch.
        return (null, null);
    }

    private static byte Lrc(byte[] bytes) => (byte)-bytes.Sum(b => b);

    /// <summary>
    /// Bits come out least significant first, so 0x05 gives 1,0,1,0,0,0,0,0.
    /// </summary>
    private static int[] Bits(byte b) => Enumerable.Range(0, 8).Select(i => b >> i & 1).ToArray();
}
