using Install.VMSPackage;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(VMSBootstrapperApplication))]
