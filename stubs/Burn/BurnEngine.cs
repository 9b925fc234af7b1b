// Stand-in for WiX 3's Burn engine. It hosts the bootstrapper application, keeps the bundle's variables, runs Detect,
// Plan and Apply on its own thread and calls the application back in Burn's order. It installs no payload: Apply only
// records whether the bundle is registered, with the feature states planned, for the next run to detect.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Burn
{
    public class BurnEngine : IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);
        private const int DISP_E_TYPEMISMATCH = unchecked((int)0x80020005);
        private const int HRESULT_ERROR_INSTALL_USEREXIT = unchecked((int)0x80070642);

        private static readonly XNamespace DataNamespace =
            "http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData";

        private readonly XDocument _data;
        private readonly Dictionary<string, FeatureState> _plannedFeatures = new Dictionary<string, FeatureState>();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly string _registrationFile;
        private readonly Dictionary<string, object> _variables = new Dictionary<string, object>();

        /// <summary>
        /// Reads the bundle from the data file in <paramref name="directory"/> and sets the command line's
        /// <c>NAME=value</c> pairs as string variables; the registration of the bundle is kept in
        /// <paramref name="registrationFile"/>.
        /// </summary>
        public BurnEngine(string directory, string registrationFile, Command command)
        {
            _registrationFile = registrationFile;
            _data = XDocument.Load(Path.Combine(directory, "BootstrapperApplicationData.xml"));

            foreach (var variable in _data.Root.Elements(DataNamespace + "Variable"))
            {
                var value = (string)variable.Attribute("Value");
                var type = (string)variable.Attribute("Type");
                _variables[(string)variable.Attribute("Id")] =
                    type == "numeric" ? long.Parse(value) : type == "version" ? (object)Version.Parse(value) : value;
            }

            // Both Program Files variables point inside the user's local application data folder,
            // while Burn gives the machine's Program Files folders.
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _variables["ProgramFilesFolder"] = Path.Combine(programs, "Program Files (x86)");
            _variables["ProgramFiles64Folder"] = Path.Combine(programs, "Program Files");
            _variables["WixBundleInstalled"] = File.Exists(registrationFile) ? 1L : 0L;

            foreach (var pair in (command.CommandLine ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                                                             .Select(x => x.Split(new[] { '=' }, 2)).Where(x => x.Length == 2))
                _variables[pair[0]] = pair[1];

            new Thread(() =>
            {
                foreach (var action in _queue.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true, Name = "Engine" }.Start();
        }

        public IBootstrapperApplication Application { get; set; }

        public int ExitCode { get; private set; }

        /// <summary>
        /// The action of the last Plan.
        /// </summary>
        public LaunchAction PlannedAction { get; private set; }

        /// <summary>
        /// Set when the application has called <see cref="Quit"/>.
        /// </summary>
        public ManualResetEventSlim Quitted { get; } = new ManualResetEventSlim();

        private IEnumerable<string> PackageIds
        {
            get { return _data.Root.Elements(DataNamespace + "WixPackageProperties").Select(x => (string)x.Attribute("Package")); }
        }

        public static int Main(string[] args)
        {
            var command = ParseCommand(args);
            var registrationFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                "Burn", "bundle.registration");
            var engine = new BurnEngine(AppDomain.CurrentDomain.BaseDirectory, registrationFile, command);
            engine.Application = new BootstrapperApplicationFactory().Create(engine, ref command);
            engine.Application.OnStartup();
            engine.Quitted.Wait();
            return engine.ExitCode;
        }

        /// <summary>
        /// Reads Burn's switches; what is not a switch is the command line handed to the application.
        /// </summary>
        public static Command ParseCommand(string[] args)
        {
            var switches = args.Where(x => x.StartsWith("/") || x.StartsWith("-")).Select(x => x.Substring(1).ToLowerInvariant()).ToList();
            object command = new Command();
            Set(command, "display", switches.Intersect(new[] { "quiet", "q", "silent" }).Any() ? Display.None
                                    : switches.Contains("passive") ? Display.Passive : Display.Full);
            Set(command, "action", switches.Contains("uninstall") ? LaunchAction.Uninstall
                                   : switches.Contains("modify") ? LaunchAction.Modify
                                   : switches.Contains("repair") ? LaunchAction.Repair : LaunchAction.Install);
            Set(command, "wzCommandLine", string.Join(" ", args.Where(x => !x.StartsWith("/") && !x.StartsWith("-"))));
            return (Command)command;
        }

        public void Apply(IntPtr hwndParent)
        {
            _queue.Add(() =>
            {
                Application.OnApplyBegin();
                Application.OnExecuteBegin(PackageIds.Count());
                var status = 0;
                foreach (var packageId in PackageIds)
                {
                    Application.OnExecutePackageBegin(packageId, true);
                    for (var progress = 20; progress <= 100 && status == 0; progress += 20)
                    {
                        Thread.Sleep(100);
                        if (Application.OnExecuteProgress(packageId, progress, progress) == Result.Cancel |
                            Application.OnProgress(progress, progress) == Result.Cancel)
                            status = HRESULT_ERROR_INSTALL_USEREXIT;
                    }

                    Application.OnExecutePackageComplete(packageId, status, ApplyRestart.None, 0);
                }

                Application.OnExecuteComplete(status);
                if (status == 0 && PlannedAction == LaunchAction.Uninstall)
                    File.Delete(_registrationFile);
                else if (status == 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_registrationFile));
                    File.WriteAllLines(_registrationFile, _plannedFeatures.Select(x => x.Key + "=" + x.Value));
                }

                Application.OnApplyComplete(status, ApplyRestart.None);
            });
        }

        public void Detect(IntPtr hwndParent)
        {
            _queue.Add(() =>
            {
                // Feature states come only from the registration file, while Burn detects them
                // from the installed MSI products. Without the file, every package and feature
                // here is reported Absent.
                var registered = File.Exists(_registrationFile)
                    ? File.ReadAllLines(_registrationFile).Select(x => x.Split('=')).ToDictionary(x => x[0], x => (FeatureState)Enum.Parse(typeof(FeatureState), x[1]))
                    : null;

                Application.OnDetectBegin(registered != null, PackageIds.Count());
                foreach (var packageId in PackageIds)
                {
                    Application.OnDetectPackageBegin(packageId);
                    foreach (var featureId in FeatureIds(packageId))
                    {
                        FeatureState state;
                        Application.OnDetectMsiFeature(packageId, featureId,
                            registered != null && registered.TryGetValue(packageId + "/" + featureId, out state) ? state : FeatureState.Absent);
                    }

                    Application.OnDetectPackageComplete(packageId, 0, registered != null ? PackageState.Present : PackageState.Absent);
                }

                Application.OnDetectComplete(0);
            });
        }

        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut)
        {
            // Replaces only [Name] tokens made of word characters, and unknown names become empty
            // text. Burn also handles its escaped and special bracket forms, which pass through
            // unchanged here.
            var formatted = Regex.Replace(wzIn, @"\[(\w+)\]", m => _variables.TryGetValue(m.Groups[1].Value, out var value) ? Format(value) : "");
            if (pcchOut < formatted.Length + 1)
            {
                pcchOut = formatted.Length;
                return E_MOREDATA;
            }

            wzOut.Clear().Append(formatted);
            pcchOut = formatted.Length;
            return 0;
        }

        public int GetVariableNumeric(string wzVariable, out long pllValue)
        {
            object value;
            pllValue = 0;
            if (!_variables.TryGetValue(wzVariable, out value))
                return E_NOTFOUND;

            return value is long ? Return((long)value, out pllValue)
                : long.TryParse(Format(value), out pllValue) ? 0 : DISP_E_TYPEMISMATCH;
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            object value;
            if (!_variables.TryGetValue(wzVariable, out value))
                return E_NOTFOUND;

            var text = Format(value);
            if (pcchValue < text.Length + 1)
            {
                pcchValue = text.Length + 1;
                return E_MOREDATA;
            }

            Marshal.Copy((text + "\0").ToCharArray(), 0, wzValue, text.Length + 1);
            pcchValue = text.Length;
            return 0;
        }

        public int GetVariableVersion(string wzVariable, out long pqwValue)
        {
            object value;
            Version version;
            pqwValue = 0;
            if (!_variables.TryGetValue(wzVariable, out value))
                return E_NOTFOUND;

            if (!Version.TryParse(Format(value), out version))
                return DISP_E_TYPEMISMATCH;

            pqwValue = ((long)version.Major << 48) | ((long)version.Minor << 32) | ((long)Math.Max(version.Build, 0) << 16) |
                       (long)Math.Max(version.Revision, 0);
            return 0;
        }

        public void Log(LogLevel level, string wzMessage)
        {
            // Every message goes to standard error, whatever its level, while Burn writes to its
            // log file.
            Console.Error.WriteLine("[{0}] {1}", level, wzMessage);
        }

        public void Plan(LaunchAction action)
        {
            _queue.Add(() =>
            {
                PlannedAction = action;
                _plannedFeatures.Clear();
                Application.OnPlanBegin(PackageIds.Count());
                foreach (var packageId in PackageIds)
                {
                    // Plan checks nothing on the machine. A package defaults to Absent for
                    // Uninstall and Present for any other action, and its features follow it.
                    // OnPlanPackageComplete reports current state Absent and no actions, where
                    // Burn passes the states it computed.
                    var packageState = action == LaunchAction.Uninstall ? RequestState.Absent : RequestState.Present;
                    Application.OnPlanPackageBegin(packageId, ref packageState);
                    foreach (var featureId in FeatureIds(packageId))
                    {
                        var state = packageState == RequestState.Absent ? FeatureState.Absent : FeatureState.Local;
                        Application.OnPlanMsiFeature(packageId, featureId, ref state);
                        _plannedFeatures[packageId + "/" + featureId] = state;
                    }

                    Application.OnPlanPackageComplete(packageId, 0, PackageState.Absent, packageState, ActionState.None, ActionState.None);
                }

                Application.OnPlanComplete(0);
            });
        }

        public void Quit(int dwExitCode)
        {
            ExitCode = dwExitCode;
            _queue.CompleteAdding();
            Quitted.Set();
        }

        public void SetVariableNumeric(string wzVariable, long llValue)
        {
            _variables[wzVariable] = llValue;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            _variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        public void SetVariableVersion(string wzVariable, long qwValue)
        {
            _variables[wzVariable] = new Version((int)(qwValue >> 48), (int)(qwValue >> 32 & 0xFFFF), (int)(qwValue >> 16 & 0xFFFF), (int)(qwValue & 0xFFFF));
        }

        private static string Format(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int Return(long value, out long result)
        {
            result = value;
            return 0;
        }

        private static void Set(object command, string field, object value)
        {
            typeof(Command).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                           .SetValue(command, value);
        }

        private IEnumerable<string> FeatureIds(string packageId)
        {
            return _data.Root.Elements(DataNamespace + "WixPackageFeatureInfo")
                        .Where(x => (string)x.Attribute("Package") == packageId).Select(x => (string)x.Attribute("Feature"));
        }

        #region Not called by the application

        /// <summary>
        /// Each member in this region throws NotImplementedException, where Burn carries out the
        /// request.
        /// </summary>
        public void GetPackageCount(out int pcPackages) { throw new NotImplementedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void CloseSplashScreen() { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }

        #endregion
    }
}
