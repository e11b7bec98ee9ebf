/*
 * bUnit tests that write a settings JSON file, build a BTSR from it, register it as a service and
 * render pages. A Python script launched on a temporary path answers for the serial modules.
 * Dispose kills that script and deletes the path.
 */
using System.Diagnostics;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public class Tests : BunitContext
{
    private readonly string file = Path.GetTempFileName();
    private readonly string port = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private Process stub;

    private BTSR.BTSR Start(string portName, string siteIds)
    {
        // The long wait covers the poller's 1 s retry after a failed open.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        File.WriteAllText(file, $$"""{"PortName":"{{portName}}","BaudRate":9600,"SiteIds":[{{siteIds}}],"Moter_SiteId":9}""");
        var main = new BTSR.BTSR(file);
        Services.AddSingleton(main);
        Services.AddHttpContextAccessor();
        return main;
    }

    private void Stub(string modules) => stub = Process.Start("python3", $"../../../../stubs/adam4055.py {port} {modules}");

    protected override void Dispose(bool disposing)
    {
        stub?.Kill();
        File.Delete(port);
        base.Dispose(disposing);
    }

    [Fact]
    public void HomeShowsWelcomeAndMenu()
    {
        // A missing port makes the poller fail, so no module is ever read.
        Start("/nonexistent", "1");
        var cut = Render<BtsrMonitor.Routes>();
        Assert.Contains("BTSR 紗線感測檢測系統", cut.Markup);
        Assert.Equal(["", "BTSR", "SettingPage"], cut.FindAll("a").Select(a => a.GetAttribute("href")));
    }

    [Fact]
    public void BtsrPageShowsModuleStates()
    {
        // Site 3 gets no reply, while sites 4 and 5 get replies with a bad LRC or a wrong site.
        // That makes three modules show 未連接.
        Stub("1=0x1E,0x05 2=0xC9,0x0A 4=1,1,lrc 5=1,1,site 9=1,0");
        Start(port, "1,2,3,4,5,9");
        var cut = Render<BtsrMonitor.Pages.BTSR>();
        cut.WaitForAssertion(() =>
        {
            Assert.Equal(2, cut.FindAll(".led_g").Count);
            Assert.Equal("101011110000010101000111", string.Concat(cut.FindAll("button").Select(b => b.ClassList.Contains("btn-danger") ? 1 : 0)));
            Assert.Equal(3, cut.FindAll("td").Count(td => td.TextContent == "未連接"));
        });
    }

    [Fact]
    public void SettingPageSavesAndModbusTakesItUp()
    {
        var main = Start("/nonexistent", "1");
        var btsr = Render<BtsrMonitor.Pages.BTSR>();
        Assert.Equal(2, btsr.FindAll(".led_r").Count);
        Stub("7=0,0x0F");
        var cut = Render<BtsrMonitor.Pages.SettingPage>();
        cut.FindAll("input")[0].Change(port);
        // "x" is not a number, so this click must leave the file unchanged, as the next assertion
        // checks.
        cut.FindAll("input")[2].Change("7,x");
        cut.Find("button").Click();
        Assert.Contains("/nonexistent", File.ReadAllText(file));
        cut.FindAll("input")[2].Change("7,8");
        cut.Find("button").Click();
        Assert.Equal($$"""{"PortName":"{{port}}","BaudRate":9600,"SiteIds":[7,8],"Moter_SiteId":9}""", File.ReadAllText(file));
        // Save has passed the new site list on to the running Modbus through Apply.
        Assert.Equal([7, 8], main.Modbus.ADAM4055.Select(a => a.SiteId));
        // Waits until the poller has opened the new port and read module 7.
        btsr.WaitForAssertion(() => Assert.Equal("1111", string.Concat(btsr.FindAll(".DO").Select(b => b.ClassList.Contains("btn-danger") ? 1 : 0))));
    }
}
