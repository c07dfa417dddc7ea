/*
 * Builds an Application Insights telemetry initializer that stamps every item with the
 * executable's file version, the CheckIfIsInsideLC flag, a user id derived from the machine GUID
 * and the current user name. The constructor computes these values once, so Initialize only copies
 * cached values. Exception items are also tagged IsUnobserved by matching their message against
 * known finalizer-rethrow texts. A caller-supplied callback then runs last on each item.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Principal;
using System.Diagnostics;

using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.WindowsServer;

namespace Utils.Telemetry
{
    internal class CommonInfoTelemetryInitializer : ITelemetryInitializer
    {
        /// <summary>
        /// Caller-supplied callback invoked at the end of Initialize, so anything it sets on an
        /// item overrides the common values written before it.
        /// </summary>
        private Action<ITelemetry> TelemetryInitializer { get; }

        private string ApplicationVersion { get; }
        private bool IsLC { get; }
        private string Uid { get; }
        public CommonInfoTelemetryInitializer(Action<ITelemetry> telemetryInitializer)
        {
            if (telemetryInitializer == null)
            {
                throw new ArgumentNullException("telemetryInitializer", "telemetryInitializer is null.");
            }

            TelemetryInitializer = telemetryInitializer;
            IsLC = CheckIfIsInsideLC();
            
            // Reads the FileVersion resource of the running executable and parses it through
            // Version, so a missing or non-numeric FileVersion makes the constructor throw.
            Version version = new Version(FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion);
            ApplicationVersion = version.ToString();
            // Computed once per instance; when the registry read fails the input is a random GUID,
            // so the id then changes with every process start.
            Uid = Utils.Telemetry.TelemetryNames.GetName(ReadMachineGuidFailSafe());
        }
        /// <summary>
        /// Returns true if either check succeeds: first whether a fixed network share exists, then
        /// whether the upper-cased domain part of the current Windows identity (the text before the
        /// first backslash) equals a fixed domain name; exceptions in either check count as false.
        /// </summary>
        public static bool CheckIfIsInsideLC()
        {
            bool isOnLC = false;
            try
            {
                isOnLC = FileSystemHelpers.DirectoryExists(@"\\files.example\temp\Shared");
            }
            catch { }
            if (!isOnLC)
            {
                try
                {
                    isOnLC = Convert.ToString(WindowsIdentity.GetCurrent().Name).Split('\\')[0].ToUpperInvariant() == "EXAMPLEDOMAIN";
                }
                catch { }
            }
            return isOnLC;
        }

        public void Initialize(ITelemetry telemetry)
        {
            telemetry.Context.Component.Version = ApplicationVersion;
            telemetry.Context.Properties.Add("IsOP", IsLC.ToString());
            telemetry.Context.User.Id = Uid;
            telemetry.Context.User.AccountId = Environment.UserName;

            ExceptionTelemetry exceptionTelemetry = telemetry as ExceptionTelemetry;
            if (exceptionTelemetry != null)
            {
                string exceptionMessage = exceptionTelemetry?.Exception?.Message;
                // A message starting with any entry of UnobservedExceptionsMessages raises
                // severity to Error and sets IsUnobserved to True; every other exception item,
                // including one with a blank message, gets False.
                if (!String.IsNullOrWhiteSpace(exceptionMessage) && UnobservedExceptionsMessages.Any(x => exceptionMessage.StartsWith(x)))
                {
                    exceptionTelemetry.SeverityLevel = SeverityLevel.Error;
                    exceptionTelemetry.Properties.Add("IsUnobserved", true.ToString());
                }
                else
                {
                    exceptionTelemetry.Properties.Add("IsUnobserved", false.ToString());
                }
            }

            TelemetryInitializer(telemetry);
        }

        /// <summary>
        /// Prefixes of the finalizer rethrow message for unobserved task exceptions, as three
        /// localized texts; a new list is built on each access.
        /// </summary>
        private List<string> UnobservedExceptionsMessages
        {
            get
            {
                return new List<string>()
                { 
                    "A Task's exception(s) were not observed either by Waiting on the Task or accessing its Exception property. As a result, the unobserved exception was rethrown by the finalizer thread.",
                    "未通过等待任务或访问任务的 Exception 属性观察到任务的异常。因此，终结器线程重新引发了未观察到的异常",
                    "タスクの例外が、タスクの待機によっても、タスクの Exception プロパティへのアクセスによっても監視されませんでした。その結果、監視されていない例外がファイナライザー スレッドによって再スローされました"
                };
            }
        }

        /// <summary>
        /// Never throws: a blank value or any exception from ReadMachineGuid is replaced by a
        /// freshly generated GUID string.
        /// </summary>
        private static string ReadMachineGuidFailSafe()
        {
            try
            {
                string machineGuid = ReadMachineGuid();
                if (string.IsNullOrWhiteSpace(machineGuid))
                {
                    throw new System.IO.InvalidDataException();
                }

                return machineGuid;
            }
            catch (Exception)
            {
                return Guid.NewGuid().ToString();
            }
        }
        private static string ReadMachineGuid()
        {
            Microsoft.Win32.RegistryKey localMachine;
            // Choosing the view that matches the OS bitness makes a 32-bit process on 64-bit
            // Windows read the real 64-bit key instead of the redirected WOW6432Node copy.
            if (Environment.Is64BitOperatingSystem)
            {
                localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }

            Microsoft.Win32.RegistryKey cryptography = localMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            if (cryptography == null)
            {
                throw new KeyNotFoundException(localMachine + @"Software\Microsoft\Cryptography");
            }

            object record = cryptography.GetValue("MachineGuid");
            if (record == null)
            {
                throw new KeyNotFoundException(@"MachineGuid in Software\Microsoft\Cryptography");
            }

            // A non-string value makes this cast throw, which ReadMachineGuidFailSafe turns into a
            // random GUID.
            return (string)record;
        }
    }
}
