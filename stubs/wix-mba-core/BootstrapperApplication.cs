// Stand-in for WiX v4's managed bootstrapper API (WixToolset.Mba.Core), see Engine.cs: the
// bootstrapper application base and its factory. The host (Burn) creates the application through
// the factory, starts it with Run and hands each engine event over through the On... methods.
using System;

namespace WixToolset.Mba.Core
{
    /// <summary>
    /// The host builds the application through CreateBootstrapperApplication, which only forwards
    /// to the subclass's Create. Run is reached through the explicit interface member. Each On...
    /// method raises its event with the host's arguments and does nothing when no handler is
    /// attached. In this stub IBootstrapperApplication declares only Run, unlike WiX, whose
    /// interface also declares the engine callbacks.
    /// </summary>
    public interface IBootstrapperApplication
    {
        void Run();
    }

    public abstract class BaseBootstrapperApplicationFactory
    {
        /// <summary>
        /// Called by the host to create the bootstrapper application.
        /// </summary>
        public IBootstrapperApplication CreateBootstrapperApplication(IEngine engine, IBootstrapperCommand command)
        {
            return this.Create(engine, command);
        }

        protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand command);
    }

    public abstract class BootstrapperApplication : IBootstrapperApplication
    {
        protected readonly IEngine engine;

        protected BootstrapperApplication(IEngine engine)
        {
            this.engine = engine;
        }

        public event EventHandler<DetectBeginEventArgs> DetectBegin;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanCompleteEventArgs> PlanComplete;
        public event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        public event EventHandler<CacheAcquireBeginEventArgs> CacheAcquireBegin;
        public event EventHandler<CacheAcquireResolvingEventArgs> CacheAcquireResolving;
        public event EventHandler<CacheAcquireProgressEventArgs> CacheAcquireProgress;
        public event EventHandler<CacheCompleteEventArgs> CacheComplete;
        public event EventHandler<ExecutePackageBeginEventArgs> ExecutePackageBegin;
        public event EventHandler<ExecuteMsiMessageEventArgs> ExecuteMsiMessage;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        public event EventHandler<ExecutePackageCompleteEventArgs> ExecutePackageComplete;
        public event EventHandler<ProgressEventArgs> Progress;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;
        public event EventHandler<ShutdownEventArgs> Shutdown;

        void IBootstrapperApplication.Run()
        {
            this.Run();
        }

        protected abstract void Run();

        #region Events handed over by the host

        public void OnDetectBegin(DetectBeginEventArgs args) { this.DetectBegin?.Invoke(this, args); }
        public void OnDetectComplete(DetectCompleteEventArgs args) { this.DetectComplete?.Invoke(this, args); }
        public void OnPlanComplete(PlanCompleteEventArgs args) { this.PlanComplete?.Invoke(this, args); }
        public void OnApplyBegin(ApplyBeginEventArgs args) { this.ApplyBegin?.Invoke(this, args); }
        public void OnCacheAcquireBegin(CacheAcquireBeginEventArgs args) { this.CacheAcquireBegin?.Invoke(this, args); }
        public void OnCacheAcquireResolving(CacheAcquireResolvingEventArgs args) { this.CacheAcquireResolving?.Invoke(this, args); }
        public void OnCacheAcquireProgress(CacheAcquireProgressEventArgs args) { this.CacheAcquireProgress?.Invoke(this, args); }
        public void OnCacheComplete(CacheCompleteEventArgs args) { this.CacheComplete?.Invoke(this, args); }
        public void OnExecutePackageBegin(ExecutePackageBeginEventArgs args) { this.ExecutePackageBegin?.Invoke(this, args); }
        public void OnExecuteMsiMessage(ExecuteMsiMessageEventArgs args) { this.ExecuteMsiMessage?.Invoke(this, args); }
        public void OnExecuteProgress(ExecuteProgressEventArgs args) { this.ExecuteProgress?.Invoke(this, args); }
        public void OnExecutePackageComplete(ExecutePackageCompleteEventArgs args) { this.ExecutePackageComplete?.Invoke(this, args); }
        public void OnProgress(ProgressEventArgs args) { this.Progress?.Invoke(this, args); }
        public void OnApplyComplete(ApplyCompleteEventArgs args) { this.ApplyComplete?.Invoke(this, args); }
        public void OnShutdown(ShutdownEventArgs args) { this.Shutdown?.Invoke(this, args); }

        #endregion
    }
}
