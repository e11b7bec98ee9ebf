/*
 * Base for Blazor components that redraw themselves. After the first render, a timer calls
 * StateHasChanged about FPS times per second until disposal, and FPS is read only at that point.
 */
using Microsoft.AspNetCore.Components;

namespace BtsrMonitor;

public class ComponentBaseEx : ComponentBase, IDisposable
{
    public virtual double FPS { get; set; }
    private Timer timer;

    protected override void OnAfterRender(bool firstRender) =>
        timer ??= new Timer(_ => InvokeAsync(StateHasChanged), null, 0, (int)(1000 / FPS));

    public void Dispose() => timer?.Dispose();
}
