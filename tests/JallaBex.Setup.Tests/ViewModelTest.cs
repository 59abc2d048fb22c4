/*
 * Drives a Bootstrapper built by BootstrapperFactory through its event handlers, with a
 * RecordingEngine that logs the calls made on it. Each test then checks the model's state and
 * codes, and the Plan, Apply and Quit calls the engine received. Handlers are called in the order
 * the engine raises them: detect, then plan, apply and shutdown. Some tests reuse one engine for
 * several bootstrappers, so its lists collect the calls from all of them.
 */
using System;
using System.Collections.Generic;
using JallaBex.Device.Manager.Setup.UI;
using JallaBex.Device.Manager.Setup.UI.Model;
using WixToolset.Mba.Core;
using Xunit;

namespace JallaBex.Tests
{
    /// <summary>
    /// The setup's view model as Burn drives it: created through BootstrapperFactory, then the
    /// engine's detect, plan, apply and shutdown results handed over as events. Windows, the
    /// registry scan and the bundle file are not reached.
    /// </summary>
    public class ViewModelTest
    {
        /// <summary>
        /// Keeps each Plan action, Apply window handle and Quit exit code in call order, so tests
        /// can assert exactly which engine calls a handler made. With ApplyThrows set, Apply throws
        /// before recording, so Applies stays empty. The other members do nothing, and
        /// GetVariableString returns null for any name.
        /// </summary>
        private class RecordingEngine : IEngine
        {
            public readonly List<LaunchAction> Plans = new List<LaunchAction>();
            public readonly List<IntPtr> Applies = new List<IntPtr>();
            public readonly List<int> Quits = new List<int>();
            public bool ApplyThrows;

            public void Detect() { }
            public void Plan(LaunchAction action) { Plans.Add(action); }
            public void Apply(IntPtr hwndParent) { if (ApplyThrows) throw new InvalidOperationException(); Applies.Add(hwndParent); }
            public void Quit(int exitCode) { Quits.Add(exitCode); }
            public string GetVariableString(string name) { return null; }
            public void SetVariableString(string name, string value, bool formatted) { }
            public void SendEmbeddedProgress(int progressPercentage, int overallPercentage) { }
            public void Log(LogLevel level, string message) { }
        }

        /// <summary>
        /// Wraps the display, action and resume type in a Command and casts the factory's result to
        /// Bootstrapper, so tests can reach its handlers, WindowHandle and Model. The defaults give
        /// an install with no resume.
        /// </summary>
        private static Bootstrapper Create(RecordingEngine engine, Display display, LaunchAction action = LaunchAction.Install, ResumeType resume = ResumeType.None)
        {
            var command = new Command { Display = display, Action = action, Resume = resume };
            return (Bootstrapper)new BootstrapperFactory().CreateBootstrapperApplication(engine, command);
        }

        [Fact]
        public void DetectCompletePlansUninstallAlwaysAndOtherActionsOnlyWithoutTheUser()
        {
            var engine = new RecordingEngine();
            // Uninstall is planned as soon as detection completes, even with the full UI shown,
            // giving exactly one Plan call that carries Uninstall.
            Create(engine, Display.Full, LaunchAction.Uninstall).OnDetectComplete(new DetectCompleteEventArgs());
            Assert.Equal(LaunchAction.Uninstall, Assert.Single(engine.Plans));

            engine = new RecordingEngine();
            var full = Create(engine, Display.Full, LaunchAction.Install);
            // A full-display install plans nothing when detection completes and does not allow a
            // restart.
            full.OnDetectComplete(new DetectCompleteEventArgs());
            Assert.Empty(engine.Plans);
            Assert.False(full.Model.RestartAllowed);

            engine = new RecordingEngine();
            // When resuming after a reboot, even the full display plans the Repair as soon as
            // detection completes.
            Create(engine, Display.Full, LaunchAction.Repair, ResumeType.Reboot).OnDetectComplete(new DetectCompleteEventArgs());
            Assert.Equal(LaunchAction.Repair, Assert.Single(engine.Plans));

            engine = new RecordingEngine();
            var passive = Create(engine, Display.Passive, LaunchAction.Repair);
            // A passive run plans its action when detection completes and, unlike the full install
            // above, allows a restart.
            passive.OnDetectComplete(new DetectCompleteEventArgs());
            Assert.Equal(LaunchAction.Repair, Assert.Single(engine.Plans));
            Assert.True(passive.Model.RestartAllowed);
        }

        [Fact]
        public void PlanCompleteAppliesOnSuccessAndFailsOtherwise()
        {
            var engine = new RecordingEngine();
            var bootstrapper = Create(engine, Display.Full);
            // This handle is the value Apply must receive as its parent window.
            bootstrapper.WindowHandle = new IntPtr(42);
            bootstrapper.OnPlanComplete(new PlanCompleteEventArgs(0));
            Assert.Equal(InstallationState.Applying, bootstrapper.Model.State);
            Assert.Equal(new[] { new IntPtr(42) }, engine.Applies);

            // A negative status from planning sets Failed and makes no second Apply call, so
            // Applies still holds only the handle from the successful plan.
            bootstrapper.OnPlanComplete(new PlanCompleteEventArgs(unchecked((int)0x80070005)));
            Assert.Equal(InstallationState.Failed, bootstrapper.Model.State);
            Assert.Single(engine.Applies);
            // The window quits the engine in a full run; a silent run has none and quits here.
            Assert.Empty(engine.Quits);
            // This bootstrapper shares the engine, so Quits now shows the Display.None run
            // quitting with the planning status unchanged.
            Create(engine, Display.None).OnPlanComplete(new PlanCompleteEventArgs(unchecked((int)0x80070005)));
            Assert.Equal(new[] { unchecked((int)0x80070005) }, engine.Quits);

            // The call below is not guarded, so an exception from Apply must not escape
            // OnPlanComplete; the test expects the state to end as Failed instead.
            engine = new RecordingEngine { ApplyThrows = true };
            bootstrapper = Create(engine, Display.Full);
            bootstrapper.OnPlanComplete(new PlanCompleteEventArgs(0));
            Assert.Equal(InstallationState.Failed, bootstrapper.Model.State);
        }

        [Fact]
        public void ApplyCompleteSetsStateAndCodes()
        {
            var engine = new RecordingEngine();
            var bootstrapper = Create(engine, Display.Full);

            // Status 1 is not negative, so it counts as success just like zero, since HRESULT
            // success codes are non-negative.
            bootstrapper.OnApplyComplete(new ApplyCompleteEventArgs(1, ApplyRestart.None));
            Assert.Equal(InstallationState.Applied, bootstrapper.Model.State);

            // 0x80070643: the Win32 code 1603 (ERROR_INSTALL_FAILURE) in the low 16 bits.
            bootstrapper.OnApplyComplete(new ApplyCompleteEventArgs(unchecked((int)0x80070643), ApplyRestart.None));
            Assert.Equal(InstallationState.Failed, bootstrapper.Model.State);
            Assert.Equal(1603, bootstrapper.Model.ErrorCode);
            // ResultCode keeps the whole HRESULT, while ErrorCode holds only its low part.
            Assert.Equal(unchecked((int)0x80070643), bootstrapper.Model.ResultCode);

            // A success that needs a restart sets State to RestartRequired. RestartResult becomes
            // 1641 when the restart was started and 3010 when it is only required.
            bootstrapper.OnApplyComplete(new ApplyCompleteEventArgs(0, ApplyRestart.RestartInitiated));
            Assert.Equal(InstallationState.RestartRequired, bootstrapper.Model.State);
            Assert.Equal(1641, bootstrapper.Model.RestartResult);
            bootstrapper.OnApplyComplete(new ApplyCompleteEventArgs(0, ApplyRestart.RestartRequired));
            Assert.Equal(3010, bootstrapper.Model.RestartResult);

            // The window quits the engine in a full run; a passive run quits here, a restart code first.
            Assert.Empty(engine.Quits);
            // The passive bootstrapper shares the engine, so Quits lists its two exits in order:
            // 3010 for the success needing a restart, then the raw HRESULT for the failure.
            var passive = Create(engine, Display.Passive);
            passive.OnApplyComplete(new ApplyCompleteEventArgs(0, ApplyRestart.RestartRequired));
            passive.OnApplyComplete(new ApplyCompleteEventArgs(unchecked((int)0x80070643), ApplyRestart.None));
            Assert.Equal(new[] { 3010, unchecked((int)0x80070643) }, engine.Quits);
        }

        [Fact]
        public void ShutdownRestartsOnlyWhenARestartIsRequiredAndAllowed()
        {
            var bootstrapper = Create(new RecordingEngine(), Display.Full);
            // The same event args object goes to both shutdowns, so the second result shows Action
            // being set again rather than kept from the first call.
            var shutdown = new ShutdownEventArgs();
            bootstrapper.OnApplyComplete(new ApplyCompleteEventArgs(0, ApplyRestart.RestartRequired));
            // A restart is required, but a full-display install does not allow one, so Action is
            // None.
            bootstrapper.OnShutdown(shutdown);
            Assert.Equal(BOOTSTRAPPER_SHUTDOWN_ACTION.BOOTSTRAPPER_SHUTDOWN_ACTION_NONE, shutdown.Action);

            // With RestartAllowed switched on for the same required restart, the shutdown asks for
            // a restart.
            bootstrapper.Model.RestartAllowed = true;
            bootstrapper.OnShutdown(shutdown);
            Assert.Equal(BOOTSTRAPPER_SHUTDOWN_ACTION.BOOTSTRAPPER_SHUTDOWN_ACTION_RESTART, shutdown.Action);
        }

        [Fact]
        public void ProgressIsTheMeanOfThePhasesAndCarriesTheCancel()
        {
            var bootstrapper = Create(new RecordingEngine(), Display.Full);
            // There are two phases, cache and execute, and each weighs half: cache at 40 and
            // execute at 0 give (40 + 0) / 2 = 20.
            bootstrapper.OnApplyBegin(new ApplyBeginEventArgs(2));
            bootstrapper.OnCacheAcquireProgress(new CacheAcquireProgressEventArgs(40));
            Assert.Equal(20, bootstrapper.Model.Progress);
            // Completing the cache counts it as 100, so execute at 50 gives (100 + 50) / 2 = 75.
            bootstrapper.OnCacheComplete(new CacheCompleteEventArgs());
            var execute = new ExecuteProgressEventArgs(50, 50);
            bootstrapper.OnExecuteProgress(execute);
            Assert.Equal(75, bootstrapper.Model.Progress);
            Assert.False(execute.Cancel);

            // A cancel set on the model is passed back on the next progress event by setting that
            // event's Cancel flag.
            bootstrapper.Model.Canceled = true;
            execute = new ExecuteProgressEventArgs(60, 60);
            bootstrapper.OnExecuteProgress(execute);
            Assert.True(execute.Cancel);
        }
    }
}
