// Stand-in for the host side of WiX v4's managed bootstrapper API (WixToolset.Mba.Core): the Burn
// engine, which loads the bootstrapper application and installs the bundle's packages on Windows.
// Burn does not exist here. This is a plain stand-in of that host program: its engine does
// nothing but let the code run. It installs, detects, plans, applies and quits nothing; it only
// keeps the string variables set on it and writes log lines to the console. Its types and members
// are only those that 002_JallaBexDeviceManagerSetupUI calls, written from those calls.
using System;
using System.Collections.Generic;

namespace WixToolset.Mba.Core
{
    /// <summary>
    /// The engine as the bootstrapper application calls it.
    /// </summary>
    public interface IEngine
    {
        void Detect();
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
        string GetVariableString(string name);
        void SetVariableString(string name, string value, bool formatted);
        void SendEmbeddedProgress(int progressPercentage, int overallPercentage);
        void Log(LogLevel level, string message);
    }

    /// <summary>
    /// How the engine was started: display mode, requested action and why it resumes.
    /// </summary>
    public interface IBootstrapperCommand
    {
        Display Display { get; }
        LaunchAction Action { get; }
        ResumeType Resume { get; }
    }

    /// <summary>
    /// Does nothing but let the code run: no detect, plan, apply or quit happens.
    /// </summary>
    public class Engine : IEngine
    {
        private readonly Dictionary<string, string> variables = new Dictionary<string, string>();

        public void Detect() { }
        public void Plan(LaunchAction action) { }
        public void Apply(IntPtr hwndParent) { }
        public void Quit(int exitCode) { }
        public void SendEmbeddedProgress(int progressPercentage, int overallPercentage) { }

        public string GetVariableString(string name)
        {
            string value;
            return this.variables.TryGetValue(name, out value) ? value : null;
        }

        public void SetVariableString(string name, string value, bool formatted)
        {
            this.variables[name] = value;
        }

        public void Log(LogLevel level, string message)
        {
            Console.WriteLine("{0}: {1}", level, message);
        }
    }

    /// <summary>
    /// The command line as the host hands it over.
    /// </summary>
    public class Command : IBootstrapperCommand
    {
        public Display Display { get; set; }
        public LaunchAction Action { get; set; }
        public ResumeType Resume { get; set; }
    }
}
