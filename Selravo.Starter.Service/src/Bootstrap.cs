/*
 * Runs StarterHost as a Windows service, starting it when the service starts and stopping it on a
 * stop or pre-shutdown request. After starting the host, OnStart opts into pre-shutdown notices by
 * setting a bit in a private ServiceBase field through reflection. The pre-shutdown control code
 * arrives in OnCustomCommand, which calls Stop and so reaches OnStop. StartService and StopService
 * let outside callers run the same two paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace Selravo.Starter
{
    /// <summary>
    /// Windows service that hosts Selravo.Starter.dll in a child "dotnet" process (through
    /// <see cref="StarterHost"/>) and relays its stdout and stderr to this process's console.
    /// </summary>
    internal class Bootstrap : System.ServiceProcess.ServiceBase
    {
        private const int SERVICE_ACCEPT_PRESHUTDOWN = 0x100;
        private const int SERVICE_CONTROL_PRESHUTDOWN = 0xF;

        private readonly StarterHost _starter = new();

        private System.ComponentModel.IContainer components;

        public Bootstrap()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            _starter.Start(args);

            this.EnablePreShutdown();
            base.OnStart(args);
        }


        protected override void OnStop()
        {
            // Both stop and pre-shutdown reach here; the host makes a second stop a no-op.
            _starter.Stop();
            base.OnStop();
        }

        protected override void OnCustomCommand(int command)
        {
            // Pre-shutdown command received - stop gracefully
            if (command == SERVICE_CONTROL_PRESHUTDOWN)
            {
                Console.WriteLine("Bootstrap pre-shutdown received");
                // Stop runs the normal stop sequence, so the host is stopped in one place only.
                this.Stop();
                return;
            }

            base.OnCustomCommand(command);
        }

        private void EnablePreShutdown()
        {
            try
            {
                // The private field is tried under two names; if neither exists, pre-shutdown
                // stays off but the service still runs.
                var field = typeof(System.ServiceProcess.ServiceBase).GetField("_acceptedCommands", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? typeof(System.ServiceProcess.ServiceBase).GetField("acceptedCommands", BindingFlags.NonPublic | BindingFlags.Instance);
                if (field == null)
                {
                    Console.WriteLine("Bootstrap pre-shutdown not enabled (acceptedCommands field not found)");
                    return;
                }

                var current = (int)field.GetValue(this);
                // OR keeps the commands already accepted, e.g. 0x1 becomes 0x101, so stop handling
                // is not lost.
                field.SetValue(this, current | SERVICE_ACCEPT_PRESHUTDOWN);
            }
            catch (Exception ex)
            {
                // A reflection failure is only logged, so OnStart still completes and the started
                // host keeps running.
                Console.WriteLine($"Bootstrap pre-shutdown registration failed: {ex.Message}");
            }
        }

        public void StartService(string[] args)
        {
            OnStart(args);
        }

        public void StopService()
        {
            OnStop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }
        
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Selravo Service";
        }
    }
}
