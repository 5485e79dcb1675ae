/*
 * Drives the parameter features of MainViewModel end to end against ParametersFc. Each test builds
 * its own FC and a connected view model whose automatic read has finished, then works through the
 * view model's commands and properties. It checks both the view model's texts and flags and the
 * values the FC actually holds. Values such as ANGLE_MAX's 30 are the metadata defaults the FC
 * starts with, so they also serve as the unwritten baseline.
 */
using Avalonia.Headless.XUnit;
using Fenbetix.Abstractions.Parameters;
using Fenbetix.Core.Mavlink;
using Fenbetix.ViewModels;

namespace Fenbetix.Tests.Parameters;

/// <summary>파라미터 탭의 일: MainViewModel이 FpgaFcProtocol로 메모리 링크 저편의 FC와 주고받는다.</summary>
public class ParametersJobTests
{
    [AvaloniaFact]
    public async Task ReadsAllAfterConnectAndOnCommandByListOrFtp()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        // The automatic read must bring in every parameter the FC has.
        Assert.Equal(fc.Names.Length, vm.Parameters.Count);
        int listRequests = fc.ListRequests; // 흐름이 멎으면 프로토콜이 목록을 다시 청할 수 있다
        Assert.True(listRequests >= 1);

        // An explicit read by list must send at least one more list request.
        await vm.ReadParametersCommand.ExecuteAsync(null);
        Assert.True(fc.ListRequests > listRequests);

        // With the FTP capability the same read goes through FTP and sends no list request at all.
        await using var ftpFc = new ParametersFc { Ftp = true };
        await using var ftpVm = await ftpFc.ConnectAsync();
        Assert.Equal(fc.Names.Length, ftpVm.Parameters.Count);
        Assert.Equal(0, ftpFc.ListRequests);
        Assert.Contains("(FTP)", ftpVm.ProgressText);
    }

    [AvaloniaFact]
    public async Task IncompleteReadNamesMissingIndexAndRefusesExport()
    {
        await using var fc = new ParametersFc();
        // Index 5 is never sent, not even when requested alone, so the read ends incomplete.
        fc.Lost.Add(5);
        await using var vm = await fc.ConnectAsync();

        Assert.True(vm.IsParameterSetIncomplete);
        Assert.Contains("빠진 번호: 5", vm.AlertText);
        // Export of an incomplete set is refused: no text reaches the save dialog and the alert
        // gives the reason.
        await vm.ExportParametersCommand.ExecuteAsync(null);
        Assert.Null(fc.SavedText);
        Assert.Contains("저장하지 않습니다", vm.AlertText);
    }

    [AvaloniaFact]
    public async Task FilterTreeDifferencesAndShowParameter()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();

        // Lower-case filter text still matches ANGLE_MAX, and nothing else.
        vm.ParameterFilter = "angle_max";
        Assert.Equal("ANGLE_MAX", Assert.Single(vm.Parameters).Name);
        vm.ParameterFilter = "";

        // Selecting the first group under the single root limits the rows to names in that group.
        var group = vm.ParameterTreeRoots.Single().Children.First();
        vm.SelectedParameterNode = group;
        Assert.All(vm.Parameters, row => Assert.True(group.Contains(row.Name)));

        // Back at the root, editing one row and turning on differences-only leaves just that row.
        vm.SelectedParameterNode = vm.ParameterTreeRoots.Single();
        vm.FindParameter("ANGLE_MAX")!.EditText = "40";
        vm.ShowDifferencesOnly = true;
        Assert.Equal("ANGLE_MAX", Assert.Single(vm.Parameters).Name);

        // Showing an unedited parameter selects it, and the test expects differences-only to be
        // switched off.
        vm.ShowParameterCommand.Execute("RC1_MIN");
        Assert.Equal("RC1_MIN", vm.SelectedParameter?.Name);
        Assert.False(vm.ShowDifferencesOnly);
    }

    [AvaloniaFact]
    public async Task WritesRefusesBadInputAndShowsFcAdjustment()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        var row = vm.FindParameter("ANGLE_MAX")!;
        vm.SelectedParameter = row;

        // Unparsable text is refused before any write, so the FC keeps its default 30.
        row.EditText = "abc";
        await vm.WriteSelectedCommand.ExecuteAsync(null);
        Assert.Contains("숫자로 읽을 수 없습니다", vm.AlertText);
        Assert.Equal(30, fc["ANGLE_MAX"]);

        // A valid write reaches the FC and flags the change as not yet saved to flash.
        row.EditText = "45";
        await vm.WriteSelectedCommand.ExecuteAsync(null);
        Assert.Equal(45, fc["ANGLE_MAX"]);
        Assert.True(vm.HasUnsavedFlash);

        // From here the FC caps writes at 60: both modified rows are written, FLTMODE_CH as given,
        // while ANGLE_MAX 70 comes back as 60 and the row and progress text report the adjustment.
        fc.Adjust = (_, value) => Math.Min(value, 60);
        vm.FindParameter("FLTMODE_CH")!.EditText = "7";
        row.EditText = "70";
        await vm.WriteAllModifiedCommand.ExecuteAsync(null);
        Assert.Equal(7, fc["FLTMODE_CH"]);
        Assert.True(row.WasAdjustedByFc);
        Assert.Equal(60, row.Value);
        Assert.Contains("FC가 조정한 값: ANGLE_MAX", vm.ProgressText);
    }

    [AvaloniaFact]
    public async Task RefusesOutOfRangeAndNonTunableWhileArmed()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();

        // A hand-built row with the known range 0 to 10 and value 5; the edit 11 is rejected by
        // the range check, with the range quoted in the message.
        var bounded = new ParameterRowViewModel(new ParameterReading(
            new ParameterDescriptor(0, "TEST_BOUNDED", ParameterValueType.Single, 0, 10, null, null, null, false), 5, DateTimeOffset.Now), "")
        { EditText = "11" };
        await vm.WriteParameterCommand.ExecuteAsync(bounded);
        Assert.Contains("알려진 범위(0 ~ 10)를 벗어납니다", vm.AlertText);

        // Waits until the armed heartbeat has reached the view model before checking the armed
        // rules.
        fc.Armed = true;
        await TestApp.Until(() => vm.IsArmedNow);
        vm.FindParameter("ANGLE_MAX")!.EditText = "40";
        // ANGLE_MAX is refused while armed and stays 30 in the FC, while ATC_RAT_RLL_P is still
        // written.
        await vm.WriteParameterCommand.ExecuteAsync(vm.FindParameter("ANGLE_MAX"));
        Assert.Contains("시동 중에는 'ANGLE_MAX'을 쓸 수 없습니다", vm.AlertText);
        Assert.Equal(30, fc["ANGLE_MAX"]);

        vm.FindParameter("ATC_RAT_RLL_P")!.EditText = "0.2";
        await vm.WriteParameterCommand.ExecuteAsync(vm.FindParameter("ATC_RAT_RLL_P"));
        Assert.Equal(0.2f, fc["ATC_RAT_RLL_P"]);
    }

    [AvaloniaFact]
    public async Task RevertsAndResetsEditsToDefaults()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        var row = vm.FindParameter("ANGLE_MAX")!;
        vm.SelectedParameter = row;

        row.EditText = "40";
        // Revert returns the edit text to the value read from the FC.
        vm.RevertSelectedCommand.Execute(null);
        Assert.Equal("30", row.EditText);

        row.EditText = "40";
        await vm.WriteSelectedCommand.ExecuteAsync(null);
        // After 40 is written, resetting to default puts the default 30 in the edit text while the
        // FC still holds 40.
        vm.ResetParameterToDefaultCommand.Execute(row);
        Assert.Equal("30", row.EditText);

        row.EditText = "40";
        await vm.WriteSelectedCommand.ExecuteAsync(null);
        vm.ResetAllToDefaultsCommand.Execute(null);
        Assert.Equal("30", row.EditText);
        Assert.Equal(40, fc["ANGLE_MAX"]); // 채우기만 하고 쓰지 않는다
    }

    [AvaloniaFact]
    public async Task SavesToFlashAndShowsRefusal()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        // A null result means the direct write succeeded.
        Assert.Null(await vm.WriteParameterValueAsync("ANGLE_MAX", 40));

        fc.SaveResult = MavResult.Denied;
        // A denied storage ack is reported and leaves the unsaved-flash flag set; a later accepted
        // save clears it.
        await vm.SaveToFlashCommand.ExecuteAsync(null);
        Assert.Contains("플래시에 저장하지 못했습니다", vm.AlertText);
        Assert.True(vm.HasUnsavedFlash);

        fc.SaveResult = MavResult.Accepted;
        await vm.SaveUnsavedToFlashCommand.ExecuteAsync(null);
        Assert.False(vm.HasUnsavedFlash);
    }

    [AvaloniaFact]
    public async Task ExportsLoadsBackupDryRunAndAppliesIt()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        // The export holds name,value lines, here ANGLE_MAX,30.
        await vm.ExportParametersCommand.ExecuteAsync(null);
        Assert.Contains("ANGLE_MAX,30", fc.SavedText);

        // The backup changes one editable value and one read-only value, and adds a name the FC
        // does not have.
        fc.OpenText = fc.SavedText!.Replace("ANGLE_MAX,30", "ANGLE_MAX,40").Replace("XF_HW_ID,0", "XF_HW_ID,77") + "NO_SUCH_PARAM,5\n";
        await vm.LoadBackupCommand.ExecuteAsync(null);
        // Loading only compares: the alert counts the unknown and read-only names, only ANGLE_MAX
        // is flagged as differing and editable, and the FC is untouched.
        Assert.Contains("지금 FC에 없는 파라미터 1개(NO_SUCH_PARAM)", vm.AlertText);
        Assert.Contains("읽기 전용 값 1개(XF_HW_ID)", vm.AlertText);
        Assert.Equal("ANGLE_MAX", Assert.Single(vm.Parameters, r => r.DiffersFromFile && r.IsEditable).Name);
        Assert.Equal(30, fc["ANGLE_MAX"]);

        // Applying copies the file's values into the edits, and writing modified rows sends
        // ANGLE_MAX 40 while XF_HW_ID stays 0.
        vm.ApplyFileCommand.Execute(null);
        await vm.WriteAllModifiedCommand.ExecuteAsync(null);
        Assert.Equal(40, fc["ANGLE_MAX"]);
        Assert.Equal(0, fc["XF_HW_ID"]);
    }

    [AvaloniaFact]
    public async Task FactoryResetWritesDefaultsBack()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();
        Assert.Null(await vm.WriteParameterValueAsync("ANGLE_MAX", 40));

        // Keeping calibration is chosen before the reset is requested and confirmed; the written
        // 40 must return to the default 30 both in the FC and in the row.
        vm.KeepCalibrationOnReset = true;
        vm.RequestFactoryResetCommand.Execute(null);
        await vm.ConfirmFactoryResetCommand.ExecuteAsync(null);

        Assert.Equal(30, fc["ANGLE_MAX"]);
        Assert.Equal(30, vm.FindParameter("ANGLE_MAX")!.Value);
    }

    [AvaloniaFact]
    public async Task RebootReadsParametersAgainAndIsRefusedWhileArmed()
    {
        await using var fc = new ParametersFc();
        await using var vm = await fc.ConnectAsync();

        vm.RequestRebootCommand.Execute(null);
        Assert.True(vm.IsRebootConfirming);
        // Confirming sends the reboot, after which the FC's heartbeats pause for two seconds and
        // the parameters are read again, giving a second list request after the one from
        // connecting.
        await vm.ConfirmRebootCommand.ExecuteAsync(null);
        Assert.Equal(2, fc.ListRequests);
        Assert.True(vm.HasParameters);

        fc.Armed = true;
        await TestApp.Until(() => vm.IsArmedNow);
        // While armed, the reboot request is refused at once: no confirmation is shown and the
        // alert is the fixed armed message.
        vm.RequestRebootCommand.Execute(null);
        Assert.False(vm.IsRebootConfirming);
        Assert.Equal(MainViewModel.RebootArmedMessage, vm.AlertText);
    }
}
