using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("KeyboardUseRdpMode")]
[assembly: AssemblyDescription("")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("PT Lorsalia Software")]
[assembly: AssemblyProduct("KeyboardUseRdpMode")]
[assembly: AssemblyCopyright("Copyright ©  2009-2021")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

// Setting ComVisible to false makes the types in this assembly not visible 
// to COM components.  If you need to access a type in this assembly from 
// COM, set the ComVisible attribute to true on that type.
[assembly: ComVisible(false)]

// Version information for an assembly consists of the following four values:
//
//      Major Version
//      Minor Version 
//      Build Number
//      Revision
#if !VS6
[assembly: AssemblyVersion("11.1.1.*")]
#else
[assembly: AssemblyVersion("7.0.0.0")]
#endif

[assembly: InternalsVisibleTo("IxleTo.Tests")]
