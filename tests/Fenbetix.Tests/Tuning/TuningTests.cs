/*
 * Headless Avalonia tests of the tuning tab through a MainViewModel connected to a ParametersFc,
 * whose parameter values and arming state the tests read and set by name. Tests type into item
 * edit text, run card writes, and then read the FC's own value, so each check sees what reached
 * the FC and not only view model state.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fenbetix.Controls;
using Fenbetix.Tests.Parameters;
using Fenbetix.ViewModels;
using Fenbetix.ViewModels.Tuning;
using Fenbetix.Views;
using Fenbetix.Views.Tabs;

namespace Fenbetix.Tests.Tuning;

/// <summary>튜닝 탭의 일: TuningViewModel이 MainViewModel을 거쳐 메모리 링크 저편의 FC와 주고받는다.</summary>
public class TuningTests
{
    /// <summary>
    /// Single makes a missing or duplicated parameter name in a card fail the test instead of
    /// returning a wrong item.
    /// </summary>
    private static TuningItemViewModel Item(TuningCardViewModel card, string name) => card.Items.Single(i => i.Name == name);

    [AvaloniaFact]
    public async Task CardWritesItsEditedItemsToFc()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        var card = vm.Tuning.RatePitchCard;

        Item(card, "ATC_RAT_PIT_P").EditText = "0.2";
        Item(card, "ATC_RAT_PIT_D").EditText = "0.005";
        // Both edited items are written, after which the status counts two applied parameters and
        // FcValueText shows the value read back from the FC.
        await card.WriteAllCommand.ExecuteAsync(null);

        Assert.Equal(0.2f, fc["ATC_RAT_PIT_P"]);
        Assert.Equal(0.005f, fc["ATC_RAT_PIT_D"]);
        Assert.False(card.HasError);
        Assert.StartsWith("2개 파라미터 모두 반영됨", card.StatusMessage);
        Assert.Equal("0.2", Item(card, "ATC_RAT_PIT_P").FcValueText);
    }

    [AvaloniaFact]
    public async Task ArmedRefusesWritesAndFcKeepsValue()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        // Arming is set on the FC side, and the test waits until the view model reports it, so the
        // write checks run in the armed state.
        fc.Armed = true;
        await TestApp.Until(() => vm.IsArmed);
        var card = vm.Tuning.FilterCard;
        var gyro = Item(card, "INS_GYRO_FILTER");
        var before = fc["INS_GYRO_FILTER"];

        // Invariant culture keeps a dot as the decimal separator whatever the machine's culture
        // is.
        gyro.EditText = (before + 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
        Assert.False(gyro.WriteCommand.CanExecute(null));
        Assert.True(vm.Tuning.HasArmedWriteNotice);
        // The card write is still called directly; while armed it must set HasError and leave the
        // FC value unchanged.
        await card.WriteAllAsync();

        Assert.True(card.HasError);
        Assert.Equal(before, fc["INS_GYRO_FILTER"]);
    }

    [AvaloniaFact]
    public async Task RollPitchLinkCopiesRollEditsToPitch()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        var tuning = vm.Tuning;
        var rollP = Item(tuning.RateRollCard, "ATC_RAT_RLL_P");
        var pitchP = Item(tuning.RatePitchCard, "ATC_RAT_PIT_P");

        rollP.EditText = "0.2";
        Assert.NotEqual("0.2", pitchP.EditText);

        // Turning the link on copies the roll value already typed into pitch, and later roll
        // edits, here on the angle card, copy to pitch but not to yaw.
        tuning.IsRollPitchLinked = true;
        Assert.Equal("0.2", pitchP.EditText);
        Item(tuning.AngleCard, "ATC_ANG_RLL_P").EditText = "6";
        Assert.Equal("6", Item(tuning.AngleCard, "ATC_ANG_PIT_P").EditText);
        Assert.NotEqual("6", Item(tuning.AngleCard, "ATC_ANG_YAW_P").EditText);
    }

    [AvaloniaFact]
    public async Task GyroPresetChoosesOnlyGyroChannels()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();

        vm.Tuning.ApplyPresetGyroCommand.Execute(null);

        // The gyro preset must select exactly the three gyro axes, in this order.
        Assert.Equal(["imu.gyro_x", "imu.gyro_y", "imu.gyro_z"],
            vm.Tuning.AvailableChannels.Where(c => c.IsSelected).Select(c => c.Channel));
    }

    [AvaloniaFact]
    public async Task TabOpensInMainWindowWithCardsAndChart()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        var window = new MainWindow { DataContext = vm, Width = 1400, Height = 900 };
        window.Show();
        vm.SelectTab(MainTab.Tuning);
        Dispatcher.UIThread.RunJobs();

        var tab = window.GetVisualDescendants().OfType<TuningTab>().Single();
        var texts = tab.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("ATC_RAT_RLL_P", texts);
        Assert.Contains("롤 각속도 (Rate Roll)", texts);
        // The chart control must be present once and have its view model bound.
        Assert.NotNull(tab.GetVisualDescendants().OfType<LiveChartControl>().Single().ViewModel);
        window.Close();
    }
}
