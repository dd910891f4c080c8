using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// General Information about an assembly is controlled through the following 
// set of attributes. Change these attribute values to modify the information
// associated with an assembly.
[assembly: AssemblyTitle("Aras Innovator C# Client Method Evaluator")]
[assembly: AssemblyDescription("Aras Innovator C# Client Method Evaluator")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("Aras Corporation")]
[assembly: AssemblyProduct("Aras Innovator IOM")]
[assembly: AssemblyCopyright("Copyright (c) 2000-2010 Aras Corporation")]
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
//
[assembly: AssemblyVersion("9.1.0.5475")]

[assembly: CLSCompliant(false)]
