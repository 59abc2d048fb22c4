// Stand-in for WiX v4's managed bootstrapper API (WixToolset.Mba.Core), see Engine.cs: the enums
// and event arguments 002 reads and answers. A ..._NONE/None member is the engine's "no change"
// default where 002 only names the other member.
using System;

namespace WixToolset.Mba.Core
{
    /// <summary>
    /// Enums and event arguments that the engine passes to the bootstrapper application. Read-only
    /// properties carry what the engine reports, and settable ones (Action, Cancel, Result) hold
    /// the application's answer for the engine to read back. Each enum keeps only the members named
    /// here, so its numbers follow this order and not WiX's.
    /// </summary>
    public enum Display { None, Passive, Full, Embedded }

    /// <summary>
    /// WiX's LaunchAction starts from Unknown and has further members such as Layout and Modify, so
    /// Install is 0 only in this stub.
    /// </summary>
    public enum LaunchAction { Install, Repair, Uninstall }

    public enum ResumeType { None, Reboot }

    public enum RegistrationType { None, Full }

    /// <summary>
    /// RestartRequired: a restart is pending (3010); RestartInitiated: it has begun (1641).
    /// </summary>
    public enum ApplyRestart { None, RestartRequired, RestartInitiated }

    public enum CacheOperation { Copy, Download, Extract }

    public enum CacheResolveOperation { None, Download }

    public enum InstallMessage { ActionStart }

    public enum Result { Ok, Cancel }

    public enum LogLevel { Standard }

    public enum BOOTSTRAPPER_EXECUTEPACKAGECOMPLETE_ACTION
    {
        BOOTSTRAPPER_EXECUTEPACKAGECOMPLETE_ACTION_NONE,
        BOOTSTRAPPER_EXECUTEPACKAGECOMPLETE_ACTION_SUSPEND
    }

    public enum BOOTSTRAPPER_SHUTDOWN_ACTION
    {
        BOOTSTRAPPER_SHUTDOWN_ACTION_NONE,
        BOOTSTRAPPER_SHUTDOWN_ACTION_RESTART
    }

    public class DetectBeginEventArgs : EventArgs
    {
        public DetectBeginEventArgs(RegistrationType registrationType) { this.RegistrationType = registrationType; }
        public RegistrationType RegistrationType { get; private set; }
    }

    public class DetectCompleteEventArgs : EventArgs
    {
    }

    public class PlanCompleteEventArgs : EventArgs
    {
        public PlanCompleteEventArgs(int status) { this.Status = status; }
        public int Status { get; private set; }
    }

    public class ApplyBeginEventArgs : EventArgs
    {
        public ApplyBeginEventArgs(int phaseCount) { this.PhaseCount = phaseCount; }
        public int PhaseCount { get; private set; }
    }

    public class CacheAcquireBeginEventArgs : EventArgs
    {
        public CacheAcquireBeginEventArgs(string packageOrContainerId, CacheOperation action)
        {
            this.PackageOrContainerId = packageOrContainerId;
            this.Action = action;
        }

        public string PackageOrContainerId { get; private set; }
        public CacheOperation Action { get; private set; }
    }

    public class CacheAcquireResolvingEventArgs : EventArgs
    {
        public CacheAcquireResolvingEventArgs(bool foundLocal, string downloadUrl)
        {
            this.FoundLocal = foundLocal;
            this.DownloadUrl = downloadUrl;
        }

        public bool FoundLocal { get; private set; }
        public string DownloadUrl { get; private set; }
        public CacheResolveOperation Action { get; set; }
    }

    public class CacheAcquireProgressEventArgs : EventArgs
    {
        public CacheAcquireProgressEventArgs(int overallPercentage) { this.OverallPercentage = overallPercentage; }
        public int OverallPercentage { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CacheCompleteEventArgs : EventArgs
    {
    }

    public class ExecutePackageBeginEventArgs : EventArgs
    {
        public ExecutePackageBeginEventArgs(string packageId) { this.PackageId = packageId; }
        public string PackageId { get; private set; }
    }

    public class ExecuteMsiMessageEventArgs : EventArgs
    {
        public ExecuteMsiMessageEventArgs(InstallMessage messageType, string message)
        {
            this.MessageType = messageType;
            this.Message = message;
        }

        public InstallMessage MessageType { get; private set; }
        public string Message { get; private set; }
        public Result Result { get; set; }
    }

    public class ExecuteProgressEventArgs : EventArgs
    {
        public ExecuteProgressEventArgs(int progressPercentage, int overallPercentage)
        {
            this.ProgressPercentage = progressPercentage;
            this.OverallPercentage = overallPercentage;
        }

        public int ProgressPercentage { get; private set; }
        public int OverallPercentage { get; private set; }
        public bool Cancel { get; set; }
    }

    public class ExecutePackageCompleteEventArgs : EventArgs
    {
        public ExecutePackageCompleteEventArgs(ApplyRestart restart) { this.Restart = restart; }
        public ApplyRestart Restart { get; private set; }
        public BOOTSTRAPPER_EXECUTEPACKAGECOMPLETE_ACTION Action { get; set; }
    }

    public class ProgressEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class ApplyCompleteEventArgs : EventArgs
    {
        public ApplyCompleteEventArgs(int status, ApplyRestart restart)
        {
            this.Status = status;
            this.Restart = restart;
        }

        public int Status { get; private set; }
        public ApplyRestart Restart { get; private set; }
    }

    public class ShutdownEventArgs : EventArgs
    {
        public BOOTSTRAPPER_SHUTDOWN_ACTION Action { get; set; }
    }
}
