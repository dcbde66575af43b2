/*
 * Tests the shared state object reached through Engine: settings outliving a server stop, reset to
 * suggested values, and engine changes arriving as events. They also cover a stop with a slow
 * handler and the store's new-items announcement. Events arrive asynchronously, so results are
 * awaited through Engine.WaitFor on task sources or conditions.
 */
using UI.Interfaces;
using Xunit;

namespace Liquid.Tests;

public class GlobalStateTests
{
    /// <summary>
    /// Read anew on each use, so after StopServer the tests see whatever state object Engine holds
    /// then.
    /// </summary>
    IStateSync State => Engine.State;

    [Fact]
    public void StateSyncSettingsAreKeptForTheNextStart()
    {
        State.OfficeMode = true;
        State.AllowedDataLinkType = AllowedDataLinkType.USB;
        State.MaxRefreshRate = LunaMaxRefreshRate.Hz30;
        State.MaxResolution = LunaMaxResolution.Res2560x1440;

        // Stopping between the writes and the reads requires the values to survive a server stop.
        Engine.StopServer();

        Assert.True(State.OfficeMode);
        Assert.Equal(AllowedDataLinkType.USB, State.AllowedDataLinkType);
        Assert.Equal(LunaMaxRefreshRate.Hz30, State.MaxRefreshRate);
        Assert.Equal(LunaMaxResolution.Res2560x1440, State.MaxResolution);
    }

    [Fact]
    public void ResetToSuggestedRestoresSuggestedValues()
    {
        State.TeleprompterMode = true;
        State.DumpLunaEdid = true;
        State.MaxResolution = LunaMaxResolution.Res1280x720;

        State.ResetToSuggested();

        Assert.False(State.TeleprompterMode);
        Assert.False(State.DumpLunaEdid);
        Assert.Equal(LunaMaxResolution.Off, State.MaxResolution);
    }

    [Fact]
    public void EngineChangesRaiseEventsThroughRecv()
    {
        var plugged = new TaskCompletionSource<bool>();
        var replug = new TaskCompletionSource<bool>();
        var progress = new TaskCompletionSource<float>();
        State.Plugged += (_, value) => plugged.TrySetResult(value);
        // The filters ignore events carrying other values, which can arrive from earlier activity.
        State.ShouldReplugChanged += (_, value) => { if (value) replug.TrySetResult(value); };
        State.SetupProgressChanged += (_, value) => { if (value == 0.6f) progress.TrySetResult(value); };

        State.MockPlugged(true);
        State.MockShouldReplug(true);
        State.MockSetupProgress(0.6f);

        Assert.True(Engine.WaitFor(plugged));
        Assert.True(Engine.WaitFor(replug));
        Assert.Equal(0.6f, Engine.WaitFor(progress));
        Assert.True(State.IsPlugged);
    }

    [Fact]
    public void DisposeGoesOnWhenAHandlerOutlastsTheStopTimeout()
    {
        var handling = new TaskCompletionSource<bool>();
        // The 1500 ms sleep keeps the handler busy while StopServer runs.
        State.Plugged += (_, _) => { handling.TrySetResult(true); Thread.Sleep(1500); };
        // Flipping the current value makes sure a Plugged change, and so the handler, actually
        // fires.
        State.MockPlugged(!State.IsPlugged);
        Engine.WaitFor(handling);

        Engine.StopServer();

        // Passing means the stop returned and a server became ready again despite the busy
        // handler.
        Engine.WaitFor(() => Engine.Server.QrString != null);
    }

    [Fact]
    public void PollNetworkAnnouncesTheStoresNewItems()
    {
        var info = new TaskCompletionSource<NewItemsInfo>();
        State.NewItemsInfoChanged += (_, value) => { if (value.NewItemsUrl != null) info.TrySetResult(value); };
        // The final 1 lets the value overwrite any existing one.
        Engine.setenv("LIQUID_STORE_URL", "https://store.test/new", 1);

        State.PollNetwork();

        Assert.Equal("https://store.test/new", Engine.WaitFor(info).NewItemsUrl);
        State.MarkNewItemsAsSeen();
        // Clearing happens asynchronously, hence the wait.
        Engine.WaitFor(() => State.NewItemsInfo.NewItemsUrl == null);

        // A disposed warehouse no longer reaches the engine.
        IAccessoriesWarehouse stopped = State;
        Engine.StopServer();
        State.PollNetwork();
        Engine.WaitFor(() => State.NewItemsInfo.NewItemsUrl != null);
        stopped.MarkNewItemsAsSeen();
        // The old object's call left the newer state's URL in place.
        Assert.Equal("https://store.test/new", State.NewItemsInfo.NewItemsUrl);
        Engine.unsetenv("LIQUID_STORE_URL");
    }
}
